/*
 * Runs AgnosticSmartCard against a PKCS#11 soft token reached through a virtual reader, checking
 * return codes and outputs against the token's own view. Each test inserts a card with
 * LiveCard.Insert and drives the card API through one scenario. Key pairs created on the card
 * yield CSRs that IssueVerified parses, verifies by hand and turns into certificates signed by a
 * single in-memory CA that every test shares. TokenInfo runs pkcsconf so serial number and PIN
 * flags can be checked independently of the code under test. Tests that change the token restore
 * it in finally blocks, so a later test does not inherit objects or changed PINs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

using SmartCardInfo;
using Xunit;
using RC = HSUtils.CommonReturnCode;

namespace SelleMex.Tests
{
    /// <summary>
    /// AgnosticSmartCard jobs on the PKCS#11 CSP path: a card in "Virtual PCD 00 00" whose content is
    /// the opencryptoki soft token in the slot of that name (scripts/token.sh). Each test leaves the
    /// token empty with its PINs as token.sh set them.
    /// </summary>
    public class Pkcs11CardTests
    {
        /// <summary>
        /// ATR handed to LiveCard.Insert for the card that each test inserts.
        /// </summary>
        private const string Atr = "3B0450313101";
        /// <summary>
        /// Both PINs must match the token's initial state; the PIN test changes each one and
        /// changes it back.
        /// </summary>
        private const string UserPin = "12345678";
        private const string SoPin = "87654320";
        /// <summary>
        /// Sig is used for the spine_auth labels and Km for spine_ccca, matching the legacy
        /// certificate getters checked below.
        /// </summary>
        private const SmartCardKeyPairType Sig = SmartCardKeyPairType.SCARD_KEY_PAIR_TYPE_RSA_1024_2048_SIGNATURE;
        private const SmartCardKeyPairType Km = SmartCardKeyPairType.SCARD_KEY_PAIR_TYPE_RSA_1024_2048_KEY_MANAGEMENT;
        /// <summary>
        /// Built once when the class is first used and shared by all tests; its private key exists
        /// only in memory, and IssueVerified signs with it.
        /// </summary>
        private static readonly X509Certificate2 ca = CreateCa();

        [Fact]
        public void InitializeFindsTokenByReaderName()
        {
            using LiveCard live = LiveCard.Insert(Atr, 0);
            AgnosticSmartCard card = live.Card;

            Assert.True(card.IsValid);
            // Initialize must succeed before the serial can be read.
            Assert.Equal(RC.OK, card.Initialize());
            Assert.Equal(RC.OK, card.GetSerialNumber(out string serial));
            // The serial is compared with the first non-space run after pkcsconf's "Serial
            // Number:", so the card is bound to that very token.
            Assert.Equal(Regex.Match(TokenInfo(), @"Serial Number:\s*(\S+)").Groups[1].Value, serial);
            // An empty token reports NOTHING_ENUMERATED rather than OK with an empty list.
            Assert.Equal(RC.NOTHING_ENUMERATED, card.EnumerateAssociatedAppletContent(out _));

            // The four maintenance operations below are not supported on this path and report so
            // without touching the token.
            Assert.Equal(SmartCardContentValidity.UNSUPPORTED, card.CheckContentValidity());
            Assert.Equal(SmartCardCacheClearance.SCardCacheClearResult.NOT_IMPLEMENTED, card.CacheClearance(UserPin));
            Assert.Equal(SmartCardRepairDetails.SmartCardRepairStatus.CARD_REPAIR_NOT_IMPLEMENTED, card.RepairSmartCard(UserPin));
            Assert.Equal(RC.NOT_IMPLEMENTED, card.MoveReservedAssociatedContentToLive(UserPin));
        }

        [Fact]
        public void KeyPairsCsrsCertificatesAndDeletion()
        {
            using LiveCard live = LiveCard.Insert(Atr, 0);
            AgnosticSmartCard card = live.Card;
            // The finally block wipes the token even if an assertion fails halfway through.
            try
            {
                // The CSR comes back as text either way; IssueVerified strips any armour lines and
                // whitespace, so both CSRFormat values decode.
                Assert.Equal(RC.OK, card.CreateKeyPairAndCSR("spine_auth_01", UserPin, Sig, 2048, "CN=P11 Holder, O=SelleMex", CSRFormat.PKCS10, out string authCsr));
                X509Certificate2 auth = IssueVerified(authCsr, "CN=P11 Holder, O=SelleMex", 2048);
                Assert.Equal(RC.OK, card.CreateKeyPairAndCSR("spine_ccca_01", UserPin, Km, 1024, "CN=P11 Signer", CSRFormat.BASE64STRING, out string signCsr));
                X509Certificate2 sign = IssueVerified(signCsr, "CN=P11 Signer", 1024);
                // A wrong user PIN passes the token's CKR_PIN_INCORRECT through and leaves the CSR
                // output as an empty string, not null.
                Assert.Equal(RC.CKR_PIN_INCORRECT, card.CreateKeyPairAndCSR("spine_auth_02", "00000000", Sig, 1024, "CN=X", CSRFormat.PKCS10, out string none));
                Assert.Equal(string.Empty, none);
                Assert.Equal(RC.OK, card.EnumerateAssociatedAppletContent(out List<string> labels));
                // The enumeration order is not fixed, so labels are sorted before comparing.
                Assert.Equal(new[] { "spine_auth_01", "spine_ccca_01" }, labels.OrderBy(l => l));
                Assert.Equal(RC.FAIL, card.GetCardHolderAuthenticationCertificate(out byte[] _)); // key pair, no certificate yet

                Assert.Equal(RC.CKR_ATTRIBUTE_VALUE_INVALID, card.ImportCertificate("spine_ccca_01", UserPin, SmartCardCertType.SCARD_CERT_TYPE_KEY_MANAGEMENT, TestCa.Pem(auth))); // not its key
                Assert.Equal(RC.OK, card.ImportCertificate("spine_auth_01", UserPin, SmartCardCertType.SCARD_CERT_TYPE_SIGNING, TestCa.Pem(auth)));
                Assert.Equal(RC.OK, card.ImportCertificate("spine_ccca_01", UserPin, SmartCardCertType.SCARD_CERT_TYPE_KEY_MANAGEMENT, TestCa.Pem(sign)));

                // The three overloads return the same certificate as DER with its subject, as DER
                // alone, and as an X509Certificate2; the subject matches the CDN given at
                // creation.
                Assert.Equal(RC.OK, card.GetCertificateByAssociationLabel("spine_auth_01", out byte[] der, out string subject));
                Assert.Equal(auth.RawData, der);
                Assert.Equal("CN=P11 Holder, O=SelleMex", subject);
                Assert.Equal(RC.OK, card.GetCertificateByAssociationLabel("spine_ccca_01", out byte[] raw));
                Assert.Equal(sign.RawData, raw);
                Assert.Equal(RC.OK, card.GetCertificateByAssociationLabel("spine_auth_01", out X509Certificate2 cert));
                Assert.Equal(auth.Thumbprint, cert.Thumbprint);
                // An unknown label yields the generic FAIL, not a PKCS#11 code.
                Assert.Equal(RC.FAIL, card.GetCertificateByAssociationLabel("no_such_label", out byte[] _));

                // LEGACY: holder authentication = spine_auth, signing = spine_ccca; the other two are not served.
                Assert.Equal(RC.OK, card.GetCardHolderAuthenticationCertificate(out byte[] holderDer));
                Assert.Equal(auth.RawData, holderDer);
                Assert.Equal(RC.OK, card.GetCardHolderAuthenticationCertificate(out X509Certificate2 holder));
                Assert.Equal(auth.Thumbprint, holder.Thumbprint);
                Assert.Equal(RC.OK, card.GetDigitalSigningCertificate(out byte[] signDer));
                Assert.Equal(sign.RawData, signDer);
                Assert.Equal(RC.OK, card.GetDigitalSigningCertificate(out X509Certificate2 signing));
                Assert.Equal(sign.Thumbprint, signing.Thumbprint);
                Assert.Equal(RC.NOT_IMPLEMENTED, card.GetCardEncryptionCertificate(out byte[] _));
                Assert.Equal(RC.NOT_IMPLEMENTED, card.GetCardAuthenticationCertificate(out X509Certificate2 _));

                Assert.Equal(RC.OK, card.DeleteAssociatedAppletContentByAssociationLabel("spine_auth_01", UserPin));
                // After a delete the label no longer exists, so a second delete fails.
                Assert.Equal(RC.FAIL, card.DeleteAssociatedAppletContentByAssociationLabel("spine_auth_01", UserPin));
                // DeleteAllAssociatedAppletContent removes the remaining pair and certificate;
                // then a pair without a certificate is created to show
                // DeleteAllAssociatedCardContent removes that too.
                Assert.Equal(RC.OK, card.DeleteAllAssociatedAppletContent(UserPin));
                Assert.Equal(RC.NOTHING_ENUMERATED, card.EnumerateAssociatedAppletContent(out _));
                Assert.Equal(RC.OK, card.CreateKeyPairAndCSR("pending", UserPin, Sig, 1024, "CN=Pending", CSRFormat.BASE64STRING, out _));
                Assert.Equal(RC.OK, card.DeleteAllAssociatedCardContent(UserPin));
                Assert.Equal(RC.NOTHING_ENUMERATED, card.EnumerateAssociatedAppletContent(out _));
            }
            finally
            {
                // The result is ignored so a cleanup failure cannot hide the assertion that
                // failed.
                card.DeleteAllAssociatedCardContent(UserPin);
            }
        }

        [Fact]
        public void PinsValidateChangeLockAndUnblock()
        {
            using LiveCard live = LiveCard.Insert(Atr, 0);
            AgnosticSmartCard card = live.Card;
            // Passed by ref; each ValidatePin overwrites it with the tries left for the user type
            // it was called with.
            int retries = 0;
            // Tracks the SO PIN currently on the token, so the finally block unblocks with the
            // right one if a step fails between the two admin changes.
            string soPin = SoPin;
            try
            {
                // The counts trace as: correct PIN gives 3, a wrong one lowers it to 2, and a
                // correct admin PIN brings the SO count back to 3.
                Assert.Equal(RC.OK, card.ValidatePin(SmartCardUserType.USER, UserPin, ref retries));
                Assert.Equal(3, retries);
                Assert.Equal(RC.CKR_PIN_INCORRECT, card.ValidatePin(SmartCardUserType.USER, "11111111", ref retries));
                Assert.Equal(2, retries);
                Assert.Equal(RC.CKR_PIN_INCORRECT, card.ValidatePin(SmartCardUserType.ADMIN, "11111111", ref retries));
                Assert.Equal(2, retries);
                Assert.Equal(RC.OK, card.ValidatePin(SmartCardUserType.ADMIN, soPin, ref retries));
                Assert.Equal(3, retries);

                // From here the user PIN is "24681357"; the old one fails and spends another try.
                Assert.Equal(RC.OK, card.ChangeUserPin(UserPin, "24681357"));
                Assert.Equal(RC.CKR_PIN_INCORRECT, card.ValidatePin(SmartCardUserType.USER, UserPin, ref retries));
                Assert.Equal(RC.OK, card.ChangeAdminPin(soPin, "99887755"));
                soPin = "99887755";
                // The byte[] overload changes the SO PIN back, so soPin reverts to SoPin.
                Assert.Equal(RC.OK, card.ChangeAdminPin(Encoding.ASCII.GetBytes(soPin), Encoding.ASCII.GetBytes(SoPin)));
                soPin = SoPin;
                Assert.Equal(RC.OK, card.ValidatePin(SmartCardUserType.ADMIN, soPin, ref retries));

                // LockUserPin spends the tries with random PINs until the token reports the PIN locked.
                Assert.Equal(RC.OK, card.LockUserPin());
                Assert.Contains("USER_PIN_LOCKED", TokenInfo());
                // A locked PIN gives the generic FAIL with 0 tries left.
                Assert.Equal(RC.FAIL, card.ValidatePin(SmartCardUserType.USER, "24681357", ref retries)); // CKR_PIN_LOCKED
                Assert.Equal(0, retries);
                // A wrong SO PIN leaves the user PIN locked; the correct one resets it to UserPin
                // with 3 tries.
                Assert.Equal(RC.CKR_PIN_INCORRECT, card.UnblockUserPin("00000000", UserPin));
                Assert.Equal(RC.OK, card.UnblockUserPin(soPin, UserPin));
                Assert.Equal(RC.OK, card.ValidatePin(SmartCardUserType.USER, UserPin, ref retries));
                Assert.Equal(3, retries);
            }
            finally
            {
                // Restores UserPin and the full try count with whichever SO PIN is current; the
                // result is ignored because the PIN may not be locked.
                card.UnblockUserPin(soPin, UserPin);
            }
        }

        /// <summary>
        /// Checks that the request carries the CDN and a key of the size and verifies with that key
        /// (SHA-1 RSA under the OIW OID the API passes, which .NET does not check itself), then issues a
        /// certificate for it.
        /// </summary>
        private static X509Certificate2 IssueVerified(string csr, string cdn, int keySize)
        {
            // Removes "-----...-----" armour lines and all whitespace, so PEM text and bare base64
            // both decode to the same DER.
            byte[] der = Convert.FromBase64String(Regex.Replace(csr, "-----[A-Z ]+-----|\\s", ""));
            // The signature check is skipped here and done below; SHA-256 is the hash
            // request.Create will sign the certificate with.
            CertificateRequest request = CertificateRequest.LoadSigningRequest(der, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.SkipSignatureValidation, RSASignaturePadding.Pkcs1);
            Assert.Equal(cdn, request.SubjectName.Name);
            using RSA key = request.PublicKey.GetRSAPublicKey();
            Assert.Equal(keySize, key.KeySize);

            // A PKCS#10 request is SEQUENCE { info, algorithm, BIT STRING signature }: the info's
            // full encoding is what was signed, and the algorithm sequence is skipped.
            AsnReader body = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
            ReadOnlyMemory<byte> info = body.ReadEncodedValue();
            body.ReadSequence();
            Assert.True(key.VerifyData(info.Span, body.ReadBitString(out _), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
            byte[] serial = RandomNumberGenerator.GetBytes(8);
            // Clearing the top bit keeps the 8-byte serial positive as a DER INTEGER.
            serial[0] &= 0x7F;
            // The validity period starts five minutes back, so the certificate is already valid
            // when checked right away.
            return request.Create(ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30), serial);
        }

        private static X509Certificate2 CreateCa()
        {
            var request = new CertificateRequest("CN=P11 Test CA", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the CA: no path length limit, and the extension is critical.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        }

        /// <summary>The token as pkcsconf reports it (serial number, flags).</summary>
        internal static string TokenInfo()
        {
            using Process p = Process.Start(new ProcessStartInfo("pkcsconf", "-c 3 -t") { RedirectStandardOutput = true });
            // The output is read to the end before WaitForExit, so a full pipe cannot stall the
            // child process.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }
}
