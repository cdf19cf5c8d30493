using System.Security.Cryptography.X509Certificates;

namespace SCardMWInterface
{
    /// <summary>
    /// (sic) A certificate read from a middleware key container; X509Certificate is null when the
    /// container holds none.
    /// </summary>
    public class CertifcateContainer
    {
        public CertifcateContainer(X509Certificate2 certificate)
        {
            X509Certificate = certificate;
        }

        public X509Certificate2 X509Certificate { get; }
    }

    /// <summary>
    /// Purpose of a middleware key container: card holder (signing / authentication) or encryption.
    /// </summary>
    public enum CMSCertificateType
    {
        CMS_CERT_TYPE_NONE = 0,
        CMS_CERT_TYPE_CARD_HOLDER = 1,
        CMS_CERT_TYPE_CARD_ENCRYPTION = 2
    }

    /// <summary>
    /// One key container as reported by a middleware content validity check.
    /// </summary>
    public class HSKEYCONTINFO
    {
        public string KeyContainerName { get; set; }

        /// <summary>
        /// True when the container holds a key pair and a current certificate for that key.
        /// </summary>
        public bool IsValid { get; set; }
    }
}
