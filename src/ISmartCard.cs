using System;
using System.Collections.Generic;

using HSWinSCard;
using HSUtils;
using System.Security.Cryptography.X509Certificates;
using SmartCardInfo;

namespace SelleMex
{
    /// <summary>
    /// Interface declaration to implement a Smart Card API
    /// </summary>
    public interface ISmartCard
    {
        #region Methods
        /// <summary>
        /// Method which initializes the SmartCard (i.e. loading and initializing required API)
        /// Called after the SmartCard has been detected.
        /// </summary>
        /// <returns><see cref="CommonReturnCode"/> return code</returns>
        CommonReturnCode Initialize();

        /// <summary>
        /// Method to do any clean up operations when the SmartCard is being removed from a SmartCardReader
        /// </summary>
        /// <returns><see cref="CommonReturnCode"/> return code</returns>
        CommonReturnCode Unitialize();

        /// <summary>
        /// Method for the SmartCard to update any information (Serial No, etc..)
        /// This is used to indicate to the SmartCard that a Smart Card has been reset or power cycled.
        /// Before an update is performed, the API should confirm the Card is REALLY in the same state BEFORE any update (or generate cache clearance or other)
        /// The reason being is that the update only informs the API that it needs to inform the smart card to updates its status- and DOES not inform the Smart Card
        /// that the Smart Card Reader as a whole was reset, and such action will cause issues such as cache clearance issues prior to the initialization of the OS.
        /// </summary>
        /// <returns><see cref="CommonReturnCode"/> return code</returns>
        CommonReturnCode Update();

        /// <summary>
        /// Method to determine if a SmartCard object has been validated.  This may be due to the fact that a SmartCard read operation
        /// is in progress or an unsupported SmartCard has been inserted.
        /// </summary>
        Boolean IsValid { get; }

        /// <summary>
        /// Method to determine the current SmartCard reader the SmartCard object is associated with.
        /// </summary>
        /// <returns>Name of the SmartCard Reader the SmartCard is associated with</returns>
        String SmartCardReaderName { get; }

        /// <summary>
        /// Returns information about the SmartCard
        /// </summary>
        /// <returns><see cref="ISCardInfo"/></returns>
        ISCardInfo CardInfo { get; }

        /// <summary>
        /// Returns the SmartCard Reader attributes associated with this SmartCard
        /// </summary>
        /// <returns><see cref="SCardReaderAttribs"/></returns>
        SCardReaderAttribs AssociatedCardReaderAttributes { get; }

        /// <summary>
        /// Method to get the active applet for the current card/applet
        /// </summary>
        /// <param name="outAppletInfo"></param>
        /// <returns><see cref="CommonReturnCode"/></returns>
        CommonReturnCode GetActiveApplet(out IAppletInfo outAppletInfo);

        /// <summary>
        /// Method to set the capabilities of the card to the associated applet param
        /// to work correctly, the applet passed in must be one of the applets of <see cref="SCardFeatures.ActiveAppletDefinition"/>
        /// </summary>
        /// <param name="appletInfo"><see cref="IAppletInfo"/></param>
        /// <returns><see cref="CommonReturnCode"/></returns>
        CommonReturnCode SetActiveApplet(IAppletInfo appletInfo);

        /// <summary>
        /// Method to get the ATR of the SmartCard
        /// </summary>
        /// <param name="ATR">Returned ATR</param>
        /// <returns><see cref="CommonReturnCode"/></returns>
        CommonReturnCode GetATR(out string ATR);

        /// <summary>
        /// Method to get the serial number of the SmartCard
        /// </summary>
        /// <param name="cardSerialNo">Returned Serial number from the SmartCard</param>
        /// <returns><see cref="CommonReturnCode"/></returns>
        CommonReturnCode GetSerialNumber(out string cardSerialNo);

        /// <summary>
        /// Method to get a unique reference ID from the smart card.
        /// This can consist of the Initial Activation data,
        /// Serial number with their corresponding length and length of this return data (array entry 0 is number or entries returned)
        /// </summary>
        /// <param name="referenceData">Out: Initial activation data as a byte array</param>
        /// <returns><see cref="CommonReturnCode"/></returns>
        CommonReturnCode GetCardUniqueReferenceData(out byte[] referenceData);

        // Methods Supporting ACID

        /// <summary>
        /// Enumerates over all cryptographic keys on the card generating the
        /// association label based off of the container and certificate names.
        /// </summary>
        /// <param name="outAssociationLabels">Out: List of label IDs</param>
        /// <returns><see cref="CommonReturnCode"/></returns>
        CommonReturnCode EnumerateAssociatedAppletContent(out List<string> outAssociationLabels);

        /// <summary>
        /// Method to enumerate all applets for the card and retrieve the certificates/ labels associated with that card.
        /// </summary>
        /// <param name="outAppletAssociationLabels">Out: List of label paired with applet IDs</param>
        /// <returns><see cref="CommonReturnCode"/></returns>
        CommonReturnCode EnumerateAllAssociatedCardContent(out List<KeyValuePair<IAppletInfo, List<string>>> outAppletAssociationLabels);

        /// <summary>
        /// Method to instantiate a request for RFC2314 type certificate from the smart card of type PKCS#11 (PKCS#10).
        /// </summary>
        /// <param name="associationLabel">Association label to associate this request with</param>
        /// <param name="userPin">Current user PIN</param>
        /// <param name="keyPairType"> Key Pair Type</param>
        /// <param name="keySize">Key Size to be used for creating its asymmetric key pair</param>
        /// <param name="CDN">Certificate Distinguised Name- as a string seperated by separators: I.e. C=US, O=Org, CN=CompanyA</param>
        /// <param name="format">Format in which to return the CSR (PKCS#10/BASE64)</param>
        /// <param name="CSR">Out: Generated actual CSR</param>
        /// <returns><see cref="CommonReturnCode"/></returns>
        CommonReturnCode CreateKeyPairAndCSR(String associationLabel,
                                             String userPin,
                                             SmartCardKeyPairType keyPairType,
                                             UInt32 keySize,
                                             String CDN,
                                             CSRFormat format,
                                             out String CSR);

        /// <summary>
        /// Method to Import a certificate from the Smart Card Extraction Utility that was previous
        /// described with a call to the extraction utility initial CreateKeyPairAndCSR
        /// used.
        /// </summary>
        /// <param name="associationLabel">original association label</param>
        /// <param name="userPin">User pin for the card</param>
        /// <param name="certType">Certificate type</param>
        /// <param name="certData">Certificate data (PEM format)</param>
        /// <returns><see cref="CommonReturnCode"/></returns>
        CommonReturnCode ImportCertificate(string associationLabel,
                                           string userPin,
                                           SmartCardCertType certType,
                                           byte[] certData);

        /// <summary>
        /// Method to move all pending card content to actuall available content (Loop back only!)
        /// This is to ensure there is no invalid card content on the card when attempting to use the card's content
        /// </summary>
        /// <param name="userPin">Pin number to authenticate against before attempting the operation</param>
        /// <returns><see cref="CommonReturnCode"/></returns>
        CommonReturnCode MoveReservedAssociatedContentToLive(String userPin);


        /// <summary>
        /// Method to Delete All Associated Card Content entries in the Card Cache Context
        /// (Not Supported for keypairs associated with System Functions)
        /// </summary>
        /// <param name="userPin">Current User PIN belonging to the card</param>
        /// <returns><see cref="CommonReturnCode"/></returns>
        CommonReturnCode DeleteAllAssociatedCardContent(string userPin);

        /// <summary>
        /// Method to Delete All card content for the applet currently active (see <see cref="SetActiveApplet(IAppletInfo)"/>
        /// and <see cref="GetActiveApplet(out IAppletInfo)"/>
        /// </summary>
        /// <param name="userPin">PIN for the current user</param>
        /// <returns><see cref="CommonReturnCode"/></returns>
        CommonReturnCode DeleteAllAssociatedAppletContent(string userPin);

        /// <summary>
        /// Method to Delete Associated Content for an applet by the API specified association label 
        /// for the currently active applet. (See <see cref="EnumerateAssociatedAppletContent(out List{string})"/>
        /// for obtaining the association label by its contents.
        /// </summary>
        /// <param name="associationLabel">Association Label to delete applet content by</param>
        /// <param name="userPin">Pin number to authenticate against- required</param>
        /// <returns><see cref="CommonReturnCode"/></returns>
        CommonReturnCode DeleteAssociatedAppletContentByAssociationLabel(string associationLabel,
        string userPin);

        /// <summary>
        /// Method to get Certificate by an associated text label (i.e. RSACryptoKey, etc...)
        /// associated with a call to EnumerateAssociatedAppletContent
        /// </summary>
        /// <param name="associationLabel">Label to query certificate from</param>
        /// <param name="outCertificateData">Current certificate in DER ASN .1 Format</param>
        /// <param name="outSubjectBuffer">Subject</param>
        /// <returns><see cref="CommonReturnCode"/> return code</returns>
        CommonReturnCode GetCertificateByAssociationLabel(string associationLabel,
                                                          out byte[] outCertificateData,
                                                          out string outSubjectBuffer);

        /// <summary>
        /// Method to get Certificate by an associated text label (i.e. RSACryptoKey, etc...)
        /// </summary>
        /// <param name="associationLabel">Label to query certificate from</param>
        /// <param name="outCertificateData">Certificate data returned in binary format</param>
        /// <returns><see cref="CommonReturnCode"/> return code</returns>
        CommonReturnCode GetCertificateByAssociationLabel(string associationLabel,
                                                          out byte[] outCertificateData);

        /// <summary>
        /// Method to get Certificate by an associated text label (i.e. RSACryptoKey, etc...)
        /// </summary>
        /// <param name="associationLabel">Label to query certificate from</param>
        /// <param name="outCertificateData">SCard/PKI Authentication X509Certificate data returned in X509Certificate object format</param>
        /// <returns><see cref="CommonReturnCode"/></returns>
        CommonReturnCode GetCertificateByAssociationLabel(string associationLabel,
                                                          out X509Certificate2 outCertificateData);

        /// <summary>
        /// Method to get the card holder authentication certificate. i.e. logon mechanism specified by the SmartCard provider
        /// This method searches the Association Label table for the string that indicates the logon mechanism for the card
        /// and then returns that certificate in binary form.
        /// </summary>
        /// <param name="outCertificateData">Out: Certificate in Binary data format</param>
        /// <returns><see cref="CommonReturnCode"/> return code</returns>
        CommonReturnCode GetCardHolderAuthenticationCertificate(out byte[] outCertificateData);

        /// <summary>
        /// Method to get the PKI Authentication certificate cited on the SmartCard (i.e: logon certificate).  This method gets the 
        /// PKI Authentication certificate cited by the card and returns that certificate in X509Certificate object format
        /// </summary>
        /// <param name="outAuthCertificate">Out: Authentication certificate in X509 Certificate object format</param>
        /// <returns><see cref="CommonReturnCode"/></returns>
        CommonReturnCode GetCardHolderAuthenticationCertificate(out X509Certificate2 outAuthCertificate);

        /// <summary>
        /// Method to get digital signing certificate in binary form.  This method gets the digital signing
        /// certificate determined by the label cited by the SmartCard (i.e. "Signing Certificate").  This method
        /// enumerates the container table and searches for this label and returns the certificate in binary format.
        /// </summary>
        /// <param name="outCertificateData">Out: Signing certificate in Binary format</param>
        /// <returns><see cref="CommonReturnCode"/> return code</returns>
        CommonReturnCode GetDigitalSigningCertificate(out byte[] outCertificateData);

        /// <summary>
        /// Method to get digital signing certificate. This method gets the digital signing certificate determined by the label cited by the SmartCard (i.e. "Signing Certificate").
        /// </summary>
        /// <param name="outSigningCertificate">Out: Signing certificate in X509Certificate object format</param>
        /// <returns><see cref="CommonReturnCode"/> return code</returns>
        CommonReturnCode GetDigitalSigningCertificate(out X509Certificate2 outSigningCertificate);

        /// <summary>
        /// Method to get the Card Encryption certificate in binary form. This method gets the card encryption certificate
        /// determined by the label cited by the SmartCard (i.e. "Card Encryption Certificate").  This method enumerates 
        /// the container table and searches for this label and returns the certificate in binary format.
        /// </summary>
        /// <param name="outCertificateData">Out: Card encryption certificate in binary form</param>
        /// <returns><see cref="CommonReturnCode"/> return code</returns>
        CommonReturnCode GetCardEncryptionCertificate(out byte[] outCertificateData);

        /// <summary>
        /// Method to get the Card Encryption certificate. This method gets the card encryption certificate determined by the label cited by the SmartCard (i.e. "Card Encryption Certificate").
        /// </summary>
        /// <param name="outCardEncryptionCertificate">Out: Card encryption certificate in X509Certificate object format</param>
        /// <returns><see cref="CommonReturnCode"/> return code</returns>
        CommonReturnCode GetCardEncryptionCertificate(out X509Certificate2 outCardEncryptionCertificate);

        /// <summary>
        /// Method to get the Card Authentication certificate in binary form.  This method gets the card authentication certificate determined
        /// by the label cited by the SmartCard (i.e. "Card Authentication Certificate").  This method enumerates the container table and searches
        /// for this label and returns the certificate in binary format.
        /// </summary>
        /// <param name="outCertificateData">Out: Card authentication certificate in binary format</param>
        /// <returns><see cref="CommonReturnCode"/> return code</returns>
        CommonReturnCode GetCardAuthenticationCertificate(out byte[] outCertificateData);

        /// <summary>
        /// Method to get the Card Authentication certificate. This method gets the card authentication certificate determined by the label cited by the SmartCard (i.e. "Card Authentication Certificate").
        /// </summary>
        /// <param name="outCardAuthenticationCertificate">Out: Card authentication certificate in X509Certificate object format</param>
        /// <returns><see cref="CommonReturnCode"/> return code</returns>
        CommonReturnCode GetCardAuthenticationCertificate(out X509Certificate2 outCardAuthenticationCertificate);

        /// <summary>
        /// Method to Validate the supplied PIN for the specified user type associated on the card.
        /// Must also obtain the remaining PIN retry limits.
        /// </summary>
        /// <param name="userType">User type for the pin validation to take place!</param>
        /// <param name="pinNumber">PIN Number to validate</param>
        /// <param name="retries">Reference: Retries remaining (Negative == number of retries remaining, also serves as an out-therefore make sure to reset the var)</param>
        /// <returns><see cref="CommonReturnCode"/> return code</returns>
        CommonReturnCode ValidatePin(SmartCardUserType userType,
                                     string pinNumber,
                                     ref int retries);

        /// <summary>
        /// Method to change the user PIN.
        /// </summary>
        /// <param name="currentPin">Current User PIN</param>
        /// <param name="newPin">Proposed new User PIN</param>
        /// <returns><see cref="CommonReturnCode"/> return code</returns>
        CommonReturnCode ChangeUserPin(string currentPin, string newPin);

        /// <summary>
        /// Method to change the admin PIN.
        /// </summary>
        /// <param name="currentPin">Current Admin PIN</param>
        /// <param name="newPin">Proposed new Admin PIN</param>
        /// <returns><see cref="CommonReturnCode"/> return code</returns>
        CommonReturnCode ChangeAdminPin(string currentPin, string newPin);

        /// <summary>
        /// Method to change the admin PIN (as unicode array buffer)
        /// </summary>
        /// <param name="currentPin">Current Admin PIN</param>
        /// <param name="newPin">Proposed new Admin PIN</param>
        /// <returns><see cref="CommonReturnCode"/></returns>
        CommonReturnCode ChangeAdminPin(byte[] currentPin, byte[] newPin);

        /// <summary>
        /// Method to unblock the user PIN by the specified admin PIN and an unblock code
        /// </summary>
        /// <param name="adminPin">Current/Predefined Admin PIN</param>
        /// <param name="unblockPin">Unblock PIN</param>
        /// <returns><see cref="CommonReturnCode"/> return code</returns>
        CommonReturnCode UnblockUserPin(string adminPin, string unblockPin);

        /// <summary>
        /// <see cref="UnblockUserPin(string, string)"/> but as array of unsigned characters
        /// </summary>
        /// <param name="adminPin">Current/Predefined Admin PIN</param>
        /// <param name="unblockPin">Unblock PIN</param>
        /// <returns><see cref="CommonReturnCode"/> return code</returns>
        CommonReturnCode UnblockUserPin(byte[] adminPin, byte[] unblockPin);

        /// <summary>
        /// Method to lock the smart card user PIN
        /// </summary>
        /// <returns><see cref="CommonReturnCode"/> return code</returns>
        CommonReturnCode LockUserPin();

        /// <summary>
        /// Returns whether or not the card content is valid (i.e. loop back card).
        /// </summary>
        /// <returns><see cref="SmartCardContentValidity"/></returns>
        SmartCardContentValidity CheckContentValidity();

        /// <summary>
        /// Performs a cache clearance of the card on the card object
        /// </summary>
        /// <param name="pinNumber">PIN Number to use</param>
        /// <returns><see cref="SmartCardCacheClearance.SCardCacheClearResult"/></returns>
        SmartCardCacheClearance.SCardCacheClearResult CacheClearance(string pinNumber);

        /// <summary>
        /// Performs the card repair technique on the card specified as part of this object
        /// </summary>
        /// <param name="pinNumber">PIN Number to use</param>
        /// <returns><see cref="SmartCardRepairDetails.SmartCardRepairStatus"/></returns>
        SmartCardRepairDetails.SmartCardRepairStatus RepairSmartCard(string pinNumber);

        #endregion
    };
}
