using System.Collections.Generic;
using HSUtils;
using SmartCardInfo;

namespace SCardMWInterface
{
    /// <summary>
    /// Card processor of a vendor middleware plug-in. Every card call names the reader holding the
    /// card; PINs are plain strings.
    /// </summary>
    public interface ISCardMiddlewareProcessor : ISCardProcessor
    {
        CommonReturnCode GetActiveApplet(out IAppletInfo outAppletInfo);
        CommonReturnCode SetActiveApplet(IAppletInfo appletInfo);

        /// <summary>
        /// NOTHING_ENUMERATED when the card holds no key container.
        /// </summary>
        CommonReturnCode EnumerateKeyContainers(string readerName, out List<string> outKeyContainers);
        CommonReturnCode GetSmartCardSerialNumber(string readerName, out string outSerialNumber);

        /// <summary>
        /// Generates an RSA key pair in the container and returns a Base64 PKCS#10 request for the CDN.
        /// </summary>
        CommonReturnCode CreateKeyPairAndCSR(string readerName, string keyContainerName, string userPin,
                                             CMSCertificateType certType, uint keySize, string CDN, out string outCSR);
        CommonReturnCode DeleteAllKeyContainers(string readerName, string userPin);
        CommonReturnCode DeleteByKeyContainerName(string readerName, string userPin, string keyContainerName);

        /// <summary>
        /// certData is a certificate as Base64 text (PEM armour allowed) or DER. cspName is unused.
        /// </summary>
        CommonReturnCode ImportCertificate(string readerName, string cspName, string keyContainerName, string userPin,
                                           CMSCertificateType certType, byte[] certData);

        /// <summary>
        /// DER bytes; NOT_FOUND when the container holds no certificate.
        /// </summary>
        CommonReturnCode GetCertificateByKeyContainerName(string readerName, string keyContainerName, out byte[] outCertificateData);

        /// <summary>
        /// Always hands back a container object; on NOT_FOUND its certificate is null.
        /// </summary>
        CommonReturnCode GetCertificateByKeyContainerName(string readerName, string keyContainerName, out CertifcateContainer outCertificateContainer);
        CommonReturnCode GetCertificateByKeyContainerName(string readerName, string keyContainerName, string keySpec,
                                                          out byte[] outCertificateData, out string outSubject);

        /// <summary>
        /// PIN_INCORRECT with the tries left for a wrong PIN, FALSE for a locked PIN.
        /// </summary>
        CommonReturnCode ValidateSmartCardPin(string readerName, SelleMex.SmartCardUserType userType, string pin, ref int retries);
        CommonReturnCode ChangeSmartCardUserPin(string readerName, string currentPin, string newPin);
        CommonReturnCode ChangeSmartCardAdminPin(string readerName, string currentPin, string newPin);

        /// <summary>
        /// Sets the user PIN to unblockPin and resets its tries once the admin PIN is verified.
        /// </summary>
        CommonReturnCode UnblockSmartCardPin(string readerName, string adminPin, string unblockPin);

        /// <summary>
        /// Presents lockPin as the user PIN: PIN_INCORRECT while tries are left, FALSE once locked.
        /// </summary>
        CommonReturnCode LockSmartCard(string readerName, string lockPin);
        SelleMex.SmartCardContentValidity CheckSmartCardContentValidity(string readerName, out List<HSKEYCONTINFO> outAliasList);
        SmartCardCacheClearance.SCardCacheClearResult ClearMinidriverCache(string readerName, string userPin);
        SmartCardRepairDetails.SmartCardRepairStatus RepairSmartCard(string readerName, string pin);
    }
}
