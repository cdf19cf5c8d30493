using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using SmartCardInfo;

namespace HSPIVAPIWrapper
{
    /// <summary>
    /// Card processor of a CIV API plug-in: PIV-style key slots, PINs as ASCII bytes. Every call
    /// names the reader holding the card. A slot without the asked-for content gives PIV_OBJECT_NOT_FOUND.
    /// </summary>
    public interface ICIVAPISmartCardProcessor : ISCardProcessor
    {
        /// <summary>
        /// Certificates (DER) keyed by slot label; PIV_OBJECT_NOT_FOUND when the card holds none.
        /// </summary>
        PIVAPIReturnCode GetAllX509Certificates(string readerName, out Dictionary<string, byte[]> outCertificates);
        PIVAPIReturnCode GetCardSerialNumber(string readerName, out string outSerialNumber);

        /// <summary>
        /// The card's unique reference data.
        /// </summary>
        PIVAPIReturnCode GetCardContext(string readerName, out byte[] outCardContext);

        /// <summary>
        /// Generates a key pair of the size algoId gives in the slot and returns a DER PKCS#10 request.
        /// </summary>
        PIVAPIReturnCode GenerateKeyPairAndCSR(string readerName, byte[] pin, CIVKeyType keyType, AlgoId algoId, string CDN, out byte[] outCSR);
        PIVAPIReturnCode DeleteAllCardContent(string readerName, byte[] pin);
        PIVAPIReturnCode DeleteKeyAndAssociatedContent(string readerName, byte[] pin, CIVKeyType keyType);
        PIVAPIReturnCode ImportX509Certificate(string readerName, byte[] pin, CIVKeyType keyType, CertFormat format, byte[] certData);
        PIVAPIReturnCode MoveKeyAndAssociatedContent(string readerName, byte[] pin, CIVKeyType fromKeyType, CIVKeyType toKeyType);
        PIVAPIReturnCode GetX509Certificate(string readerName, CIVKeyType keyType, out byte[] outCertificateData);
        PIVAPIReturnCode GetX509Certificate(string readerName, CIVKeyType keyType, out X509Certificate2 outCertificate);

        /// <summary>
        /// outRetries is the tries left; PIV_PIN_INCORRECT for a wrong PIN, PIV_PIN_LOCKED once locked.
        /// </summary>
        PIVAPIReturnCode VerifyAdminPin(string readerName, byte[] pin, out int outRetries, out int outWhitelistFormatCount);
        PIVAPIReturnCode VerifyUserPin(string readerName, byte[] pin, out int outRetries, out int outWhitelistFormatCount);
        PIVAPIReturnCode ChangeUserPin(string readerName, byte[] currentPin, byte[] newPin);
        PIVAPIReturnCode ChangeAdminPin(string readerName, byte[] currentPin, byte[] newPin);

        /// <summary>
        /// Sets the user PIN to unblockPin and resets its tries once the admin PIN is verified.
        /// </summary>
        PIVAPIReturnCode UnblockUserPin(string readerName, byte[] adminPin, byte[] unblockPin);
        PIVAPIReturnCode LockUserPin(string readerName);
        SelleMex.SmartCardContentValidity ValidateCardContent(string readerName);
    }
}
