/*
 * Exercises AgnosticSmartCard on the vendor-middleware path with two card kinds chosen by ATR: a
 * legacy card addressed by container labels and a series-9 card whose role getters look up fixed
 * key labels. The facts cover key and CSR creation, certificate import and lookup, role mapping,
 * validity checks with repair and cache clearance, deletion, and the PIN lifecycle. The class also
 * holds the PINs and key pair types that CivCardTests reuses. TestCa is a self-signed CA created
 * once per process. It signs the requests the cards return and exports certificates as CRLF PEM
 * for ImportCertificate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using SmartCardInfo;
using Xunit;
using RC = HSUtils.CommonReturnCode;

namespace SelleMex.Tests
{
    /// <summary>
    /// AgnosticSmartCard jobs on the vendor-middleware path (stand-in plug-in), cards in vpcd readers.
    /// </summary>
    public class MiddlewareCardTests
    {
        /// <summary>
        /// Both PINs are 8 digits, within the 6-to-8-digit PIV rule. The PIN facts end with UserPin
        /// and AdminPin valid again.
        /// </summary>
        internal const string UserPin = "12345678";
        internal const string AdminPin = "87654321";
        /// <summary>
        /// One pair type each for signature and key management, each used with both 1024 and
        /// 2048-bit sizes.
        /// </summary>
        internal const SmartCardKeyPairType Sig = SmartCardKeyPairType.SCARD_KEY_PAIR_TYPE_RSA_1024_2048_SIGNATURE;
        internal const SmartCardKeyPairType Km = SmartCardKeyPairType.SCARD_KEY_PAIR_TYPE_RSA_1024_2048_KEY_MANAGEMENT;

        [Fact]
        public void LegacyCardKeysCertificatesAndMaintenance()
        {
            using LiveCard live = LiveCard.Insert("3B044D574C01", 0);
            AgnosticSmartCard card = live.Card;

            Assert.Equal(RC.OK, card.GetSerialNumber(out string serial));
            Assert.StartsWith("MW", serial);
            // Reading the active applet and setting it back returns OK.
            Assert.Equal(RC.OK, card.GetActiveApplet(out IAppletInfo applet));
            Assert.Equal(RC.OK, card.SetActiveApplet(applet));
            Assert.Equal(RC.NOTHING_ENUMERATED, card.EnumerateAssociatedAppletContent(out _));

            // PKCS10 yields PEM with a header line; BASE64STRING below yields bare Base64.
            Assert.Equal(RC.OK, card.CreateKeyPairAndCSR("spine_auth_01", UserPin, Sig, 2048, "CN=Legacy Holder, O=SelleMex", CSRFormat.PKCS10, out string authCsr));
            Assert.StartsWith("-----BEGIN CERTIFICATE REQUEST-----", authCsr);
            Assert.Equal(RC.OK, card.CreateKeyPairAndCSR("spine_ccca_01", UserPin, Km, 1024, "CN=Legacy Signer", CSRFormat.BASE64STRING, out string signCsr));
            // On this path a blank label and an unsupported 1536-bit size both give
            // ERROR_INVALID_PARAMETER. The CIV path uses different codes.
            Assert.Equal(RC.ERROR_INVALID_PARAMETER, card.CreateKeyPairAndCSR(" ", UserPin, Sig, 2048, "CN=X", CSRFormat.PKCS10, out _));
            Assert.Equal(RC.ERROR_INVALID_PARAMETER, card.CreateKeyPairAndCSR("spine_auth_02", UserPin, Sig, 1536, "CN=X", CSRFormat.PKCS10, out _));
            Assert.Equal(RC.NOT_FOUND, card.GetCardHolderAuthenticationCertificate(out byte[] _)); // key, no certificate yet

            X509Certificate2 auth = TestCa.Issue(authCsr), sign = TestCa.Issue(signCsr);
            // A certificate issued for the spine_auth_01 key is refused for spine_ccca_01 with
            // ARGUMENT.
            Assert.Equal(RC.ARGUMENT, card.ImportCertificate("spine_ccca_01", UserPin, SmartCardCertType.SCARD_CERT_TYPE_KEY_MANAGEMENT, TestCa.Pem(auth)));
            Assert.Equal(RC.OK, card.ImportCertificate("spine_auth_01", UserPin, SmartCardCertType.SCARD_CERT_TYPE_SIGNING, TestCa.Pem(auth)));
            Assert.Equal(RC.OK, card.ImportCertificate("spine_ccca_01", UserPin, SmartCardCertType.SCARD_CERT_TYPE_KEY_MANAGEMENT, TestCa.Pem(sign)));

            Assert.Equal(RC.OK, card.GetCertificateByAssociationLabel("spine_auth_01", out byte[] der, out string subject));
            Assert.Equal(auth.RawData, der);
            // The subject comes back exactly as given in the request, including the comma and
            // space.
            Assert.Equal("CN=Legacy Holder, O=SelleMex", subject);
            Assert.Equal(RC.OK, card.GetCertificateByAssociationLabel("spine_ccca_01", out byte[] raw));
            Assert.Equal(sign.RawData, raw);
            Assert.Equal(RC.OK, card.GetCertificateByAssociationLabel("spine_auth_01", out X509Certificate2 cert));
            Assert.Equal(auth.Thumbprint, cert.Thumbprint);
            // An unknown container gives NOT_FOUND here, not NOT_RECOGNISED as on the CIV path.
            Assert.Equal(RC.NOT_FOUND, card.GetCertificateByAssociationLabel("no_such_container", out byte[] _, out string _));

            // LEGACY: holder authentication = spine_auth, signing = spine_ccca; the other two are not served.
            Assert.Equal(RC.OK, card.GetCardHolderAuthenticationCertificate(out byte[] holderDer));
            Assert.Equal(auth.RawData, holderDer);
            Assert.Equal(RC.OK, card.GetCardHolderAuthenticationCertificate(out X509Certificate2 holder));
            Assert.Equal(auth.Thumbprint, holder.Thumbprint);
            Assert.Equal(RC.OK, card.GetDigitalSigningCertificate(out byte[] signDer));
            Assert.Equal(sign.RawData, signDer);
            Assert.Equal(RC.OK, card.GetDigitalSigningCertificate(out X509Certificate2 signing));
            Assert.Equal(sign.Thumbprint, signing.Thumbprint);
            // The unserved roles give NOT_IMPLEMENTED, unlike the series-9 card, which gives
            // NOT_FOUND for a missing role certificate.
            Assert.Equal(RC.NOT_IMPLEMENTED, card.GetCardEncryptionCertificate(out byte[] _));
            Assert.Equal(RC.NOT_IMPLEMENTED, card.GetCardEncryptionCertificate(out X509Certificate2 _));
            Assert.Equal(RC.NOT_IMPLEMENTED, card.GetCardAuthenticationCertificate(out byte[] _));
            Assert.Equal(RC.NOT_IMPLEMENTED, card.GetCardAuthenticationCertificate(out X509Certificate2 _));

            // There is one applet entry, so Single succeeds, and its label list holds both
            // containers.
            Assert.Equal(RC.OK, card.EnumerateAllAssociatedCardContent(out List<KeyValuePair<IAppletInfo, List<string>>> all));
            Assert.Equal(new[] { "spine_auth_01", "spine_ccca_01" }, all.Single().Value.OrderBy(l => l));

            // A container left without certificate makes the content invalid until a repair drops it.
            Assert.Equal(SmartCardContentValidity.VALID, card.CheckContentValidity());
            // The pending container has a 1024-bit key and no certificate. The repair removes it,
            // after which the content is valid again.
            Assert.Equal(RC.OK, card.CreateKeyPairAndCSR("pending", UserPin, Sig, 1024, "CN=Pending", CSRFormat.BASE64STRING, out _));
            Assert.Equal(SmartCardContentValidity.INVALID, card.CheckContentValidity());
            Assert.Equal(SmartCardRepairDetails.SmartCardRepairStatus.CARD_REPAIR_COMPLETE, card.RepairSmartCard(UserPin));
            Assert.Equal(SmartCardContentValidity.VALID, card.CheckContentValidity());
            Assert.Equal(SmartCardCacheClearance.SCardCacheClearResult.CACHE_CLEARED, card.CacheClearance(UserPin));
            // Clearance with a wrong PIN reports CACHE_CLEAR_ERROR.
            Assert.Equal(SmartCardCacheClearance.SCardCacheClearResult.CACHE_CLEAR_ERROR, card.CacheClearance("00000000"));

            Assert.Equal(RC.OK, card.DeleteAssociatedAppletContentByAssociationLabel("spine_auth_01", UserPin));
            Assert.Equal(RC.NOT_FOUND, card.DeleteAssociatedAppletContentByAssociationLabel("spine_auth_01", UserPin));
            // After the delete, the role getter finds nothing, so role lookups read current
            // content.
            Assert.Equal(RC.NOT_FOUND, card.GetCardHolderAuthenticationCertificate(out byte[] _));
            Assert.Equal(RC.OK, card.DeleteAllAssociatedAppletContent(UserPin));
            Assert.Equal(RC.NOTHING_ENUMERATED, card.EnumerateAssociatedAppletContent(out _));
        }

        [Fact]
        public void Series9CardFindsWellKnownCertificatesByLabel()
        {
            using LiveCard live = LiveCard.Insert("3B044D573901", 1);
            AgnosticSmartCard card = live.Card;
            Assert.Equal(RC.NOTHING_ENUMERATED, card.GetDigitalSigningCertificate(out byte[] _));

            var issued = new Dictionary<string, X509Certificate2>();
            // The role getters find certificates by these exact labels. A label starting with
            // "KEY" gets Km and a KEY_MANAGEMENT certificate, so "KEY MANAGEMENT Key" becomes the
            // encryption certificate. All other labels get Sig and SIGNING.
            foreach (string label in new[] { "PIV AUTHENTICATION Key", "DIGITAL SIGNATURE Key", "KEY MANAGEMENT Key", "CARD AUTHENTICATION Key" })
            {
                SmartCardKeyPairType type = label.StartsWith("KEY") ? Km : Sig;
                Assert.Equal(RC.OK, card.CreateKeyPairAndCSR(label, UserPin, type, 1024, "CN=" + label, CSRFormat.BASE64STRING, out string csr));
                // The card-authentication key gets no certificate, so its getter below gives
                // NOT_FOUND.
                if (label.StartsWith("CARD"))
                {
                    continue; // left without certificate
                }
                issued[label] = TestCa.Issue(csr);
                SmartCardCertType certType = type == Km ? SmartCardCertType.SCARD_CERT_TYPE_KEY_MANAGEMENT : SmartCardCertType.SCARD_CERT_TYPE_SIGNING;
                Assert.Equal(RC.OK, card.ImportCertificate(label, UserPin, certType, TestCa.Pem(issued[label])));
            }

            Assert.Equal(RC.OK, card.GetCardHolderAuthenticationCertificate(out byte[] holderDer));
            Assert.Equal(issued["PIV AUTHENTICATION Key"].RawData, holderDer);
            Assert.Equal(RC.OK, card.GetCardHolderAuthenticationCertificate(out X509Certificate2 holder));
            Assert.Equal(issued["PIV AUTHENTICATION Key"].Thumbprint, holder.Thumbprint);
            Assert.Equal(RC.OK, card.GetDigitalSigningCertificate(out byte[] signDer));
            Assert.Equal(issued["DIGITAL SIGNATURE Key"].RawData, signDer);
            Assert.Equal(RC.OK, card.GetDigitalSigningCertificate(out X509Certificate2 signing));
            Assert.Equal(issued["DIGITAL SIGNATURE Key"].Thumbprint, signing.Thumbprint);
            Assert.Equal(RC.OK, card.GetCardEncryptionCertificate(out byte[] encDer));
            Assert.Equal(issued["KEY MANAGEMENT Key"].RawData, encDer);
            Assert.Equal(RC.OK, card.GetCardEncryptionCertificate(out X509Certificate2 encryption));
            Assert.Equal(issued["KEY MANAGEMENT Key"].Thumbprint, encryption.Thumbprint);
            Assert.Equal(RC.NOT_FOUND, card.GetCardAuthenticationCertificate(out byte[] _));
            Assert.Equal(RC.NOT_FOUND, card.GetCardAuthenticationCertificate(out X509Certificate2 _));

            // The non-digit PIN is refused with ARGUMENT.
            Assert.Equal(RC.ARGUMENT, card.ChangeUserPin(UserPin, "pass-word")); // series 9 takes PIV PINs (digits)
            // The card-wide delete empties the applet, which enumeration confirms.
            Assert.Equal(RC.OK, card.DeleteAllAssociatedCardContent(UserPin));
            Assert.Equal(RC.NOTHING_ENUMERATED, card.EnumerateAssociatedAppletContent(out _));
        }

        [Fact]
        public void LegacyCardPinRetriesChangeLockAndUnblock()
        {
            using LiveCard live = LiveCard.Insert("3B044D574C01", 0);
            AgnosticSmartCard card = live.Card;
            int retries = 0;

            // retries traces each counter separately: 3 on success, 2 after one wrong user PIN, 2
            // on the admin counter after one wrong admin PIN, and 3 again after the correct admin
            // PIN.
            Assert.Equal(RC.OK, card.ValidatePin(SmartCardUserType.USER, UserPin, ref retries));
            Assert.Equal(3, retries);
            Assert.Equal(RC.PIN_INCORRECT, card.ValidatePin(SmartCardUserType.USER, "11111111", ref retries));
            Assert.Equal(2, retries);
            Assert.Equal(RC.PIN_INCORRECT, card.ValidatePin(SmartCardUserType.ADMIN, "11111111", ref retries));
            Assert.Equal(2, retries);
            Assert.Equal(RC.OK, card.ValidatePin(SmartCardUserType.ADMIN, AdminPin, ref retries));
            Assert.Equal(3, retries);
            // An UNKNOWN user type gives ARGUMENT.
            Assert.Equal(RC.ARGUMENT, card.ValidatePin(SmartCardUserType.UNKNOWN, UserPin, ref retries));

            Assert.Equal(RC.OK, card.ChangeUserPin(UserPin, "24681357"));
            // After the change, the old UserPin fails with PIN_INCORRECT.
            Assert.Equal(RC.PIN_INCORRECT, card.ChangeUserPin(UserPin, "13572468"));
            Assert.Equal(RC.OK, card.ChangeAdminPin(AdminPin, "99887766"));
            // The byte-array overload changes the admin PIN back to AdminPin.
            Assert.Equal(RC.OK, card.ChangeAdminPin(Encoding.ASCII.GetBytes("99887766"), Encoding.ASCII.GetBytes(AdminPin)));

            // LockUserPin spends the tries with random PINs until the middleware reports the lock.
            Assert.Equal(RC.OK, card.LockUserPin());
            Assert.Equal(RC.FALSE, card.ValidatePin(SmartCardUserType.USER, "24681357", ref retries));
            Assert.Equal(0, retries);
            // A wrong admin PIN does not unblock. The next unblock sets the user PIN to 24681357,
            // which then validates with 3 tries.
            Assert.Equal(RC.PIN_INCORRECT, card.UnblockUserPin("00000000", UserPin));
            Assert.Equal(RC.OK, card.UnblockUserPin(AdminPin, "24681357"));
            Assert.Equal(RC.OK, card.ValidatePin(SmartCardUserType.USER, "24681357", ref retries));
            Assert.Equal(3, retries);
            // The second lock is cleared with the byte-array overload, which restores UserPin.
            Assert.Equal(RC.OK, card.LockUserPin());
            Assert.Equal(RC.OK, card.UnblockUserPin(Encoding.ASCII.GetBytes(AdminPin), Encoding.ASCII.GetBytes(UserPin)));
            Assert.Equal(RC.OK, card.ValidatePin(SmartCardUserType.USER, UserPin, ref retries));
        }
    }

    /// <summary>
    /// A small CA that issues certificates for the requests the cards return.
    /// </summary>
    internal static class TestCa
    {
        /// <summary>
        /// Created on first use of TestCa. CreateSelfSigned returns the certificate with its
        /// private key, which Issue needs to sign.
        /// </summary>
        private static readonly X509Certificate2 ca = CreateCa();

        private static X509Certificate2 CreateCa()
        {
            var request = new CertificateRequest("CN=SelleMex Test CA", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the certificate as a CA with no path-length limit; the extension is critical.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            // The validity runs from one day back to one year ahead, so an issued window from 5
            // minutes ago to 30 days ahead fits inside it. CertificateRequest.Create rejects
            // windows outside the issuer's.
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        }

        /// <summary>
        /// A 30-day certificate for a PKCS#10 request given as PEM or as Base64 DER (its signature is checked).
        /// </summary>
        public static X509Certificate2 Issue(string csr)
        {
            // A leading "-----" selects PEM; anything else is decoded as Base64 DER. The issued
            // certificate is signed with SHA-256 and PKCS#1 padding.
            CertificateRequest request = csr.StartsWith("-----")
                ? CertificateRequest.LoadSigningRequestPem(csr, HashAlgorithmName.SHA256, signerSignaturePadding: RSASignaturePadding.Pkcs1)
                : CertificateRequest.LoadSigningRequest(Convert.FromBase64String(csr), HashAlgorithmName.SHA256, signerSignaturePadding: RSASignaturePadding.Pkcs1);
            byte[] serial = RandomNumberGenerator.GetBytes(8);
            // Clearing the top bit keeps the DER integer serial positive: a first byte of 0xC3
            // becomes 0x43.
            serial[0] &= 0x7F;
            return request.Create(ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30), serial);
        }

        /// <summary>
        /// The certificate as PEM with CR LF line breaks, as a caller hands it to ImportCertificate.
        /// </summary>
        public static byte[] Pem(X509Certificate2 cert)
        {
            // ExportCertificatePem uses LF line breaks; each LF becomes CR LF.
            return Encoding.ASCII.GetBytes(cert.ExportCertificatePem().Replace("\n", "\r\n"));
        }
    }
}
