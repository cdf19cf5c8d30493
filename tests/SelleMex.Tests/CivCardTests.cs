/*
 * Exercises AgnosticSmartCard on the CIV API path with cards inserted into virtual readers through
 * LiveCard, one reader per fact. The first fact takes a fresh card through identity reads, key
 * generation per PIV slot, certificate import and lookup by slot and by role, the reserved-slot
 * move, and deletion. The second fact covers PIN retry counts, PIN changes, locking and
 * unblocking. Certificates come from TestCa. IssueIntoReservedSlot fills reserved slots by calling
 * the CIV plug-in that the registry loaded, bypassing the card object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using HSPIVAPIWrapper;
using HSSmartCardProcessor;
using HSSmartCardRegistryXML;
using HSUtils;
using SmartCardInfo;
using Xunit;
using RC = HSUtils.CommonReturnCode;

namespace SelleMex.Tests
{
    /// <summary>
    /// AgnosticSmartCard jobs on the CIV API path (stand-in plug-in), cards in vpcd readers.
    /// </summary>
    public class CivCardTests
    {
        /// <summary>
        /// The ATR the virtual card reports on insertion; cards inserted with it are driven through
        /// the CIV path in both facts.
        /// </summary>
        private const string CivAtr = "3B0443495601";
        /// <summary>
        /// The PINs are shared with MiddlewareCardTests. The PIN fact assumes they are the card's
        /// current PINs and changes them back before it ends.
        /// </summary>
        private const string UserPin = MiddlewareCardTests.UserPin;
        private const string AdminPin = MiddlewareCardTests.AdminPin;

        [Fact]
        public void CivCardSlotsCertificatesAndReservedContent()
        {
            using LiveCard live = LiveCard.Insert(CivAtr, 0);
            AgnosticSmartCard card = live.Card;

            // The serial carries the CIV prefix, and the 16-byte reference data is equal on a
            // second read, so callers can rely on it being stable across calls.
            Assert.Equal(RC.OK, card.Initialize());
            Assert.Equal(RC.OK, card.GetSerialNumber(out string serial));
            Assert.StartsWith("CIV", serial);
            Assert.Equal(RC.OK, card.GetCardUniqueReferenceData(out byte[] reference));
            Assert.Equal(16, reference.Length);
            Assert.Equal(RC.OK, card.GetCardUniqueReferenceData(out byte[] again));
            Assert.Equal(reference, again);
            // An empty card reports NOTHING_ENUMERATED rather than OK with an empty list.
            Assert.Equal(RC.NOTHING_ENUMERATED, card.EnumerateAssociatedAppletContent(out _));

            // SIGNATURE pairs land in slot 9A, KEY_MANAGEMENT pairs in 9C; this path takes 1024 and 2048-bit keys.
            Assert.Equal(RC.OK, card.CreateKeyPairAndCSR("9A", UserPin, MiddlewareCardTests.Sig, 2048, "CN=CIV Holder", CSRFormat.BASE64STRING, out string authCsr));
            Assert.Equal(RC.OK, card.CreateKeyPairAndCSR("9C", UserPin, MiddlewareCardTests.Km, 1024, "CN=CIV Signer", CSRFormat.PKCS10, out string signCsr));
            // A size of 0 gives FAIL, while an unsupported 3072-bit size gives INVALID_OPERATION.
            // The two codes are asserted separately, so size checks must keep them distinct.
            Assert.Equal(RC.FAIL, card.CreateKeyPairAndCSR("9A", UserPin, MiddlewareCardTests.Sig, 0, "CN=X", CSRFormat.BASE64STRING, out _));
            Assert.Equal(RC.INVALID_OPERATION, card.CreateKeyPairAndCSR("9A", UserPin, MiddlewareCardTests.Sig, 3072, "CN=X", CSRFormat.BASE64STRING, out _));

            // authCsr is Base64 DER and signCsr is PEM; TestCa.Issue accepts both.
            X509Certificate2 auth = TestCa.Issue(authCsr), sign = TestCa.Issue(signCsr);
            // Only the certificate differs from the next call. The certificate issued for the 9C
            // request is refused in 9A with ARGUMENT.
            Assert.Equal(RC.ARGUMENT, card.ImportCertificate("9A", UserPin, SmartCardCertType.SCARD_CERT_TYPE_SIGNING, TestCa.Pem(sign)));
            Assert.Equal(RC.OK, card.ImportCertificate("9A", UserPin, SmartCardCertType.SCARD_CERT_TYPE_SIGNING, TestCa.Pem(auth)));
            Assert.Equal(RC.OK, card.ImportCertificate("9C", UserPin, SmartCardCertType.SCARD_CERT_TYPE_KEY_MANAGEMENT, TestCa.Pem(sign)));

            // Three overloads return the same certificate: DER plus subject, DER only, and
            // X509Certificate2.
            Assert.Equal(RC.OK, card.GetCertificateByAssociationLabel("9A", out byte[] der, out string subject));
            Assert.Equal(auth.RawData, der);
            Assert.Equal("CN=CIV Holder", subject);
            Assert.Equal(RC.OK, card.GetCertificateByAssociationLabel("9C", out byte[] raw));
            Assert.Equal(sign.RawData, raw);
            Assert.Equal(RC.OK, card.GetCertificateByAssociationLabel("9A", out X509Certificate2 cert));
            Assert.Equal(auth.Thumbprint, cert.Thumbprint);
            // A label that is not a slot name gives NOT_RECOGNISED. A valid but empty slot such as
            // 9E gives NOT_FOUND.
            Assert.Equal(RC.NOT_RECOGNISED, card.GetCertificateByAssociationLabel("NOSLOT", out byte[] _));
            Assert.Equal(RC.NOT_FOUND, card.GetCertificateByAssociationLabel("9E", out byte[] _, out string _));

            // Holder authentication resolves to 9A and digital signing to 9C. Encryption and card
            // authentication report NOT_FOUND here, where the legacy middleware card reports
            // NOT_IMPLEMENTED.
            Assert.Equal(RC.OK, card.GetCardHolderAuthenticationCertificate(out byte[] holderDer));
            Assert.Equal(auth.RawData, holderDer);
            Assert.Equal(RC.OK, card.GetCardHolderAuthenticationCertificate(out X509Certificate2 holder));
            Assert.Equal(auth.Thumbprint, holder.Thumbprint);
            Assert.Equal(RC.OK, card.GetDigitalSigningCertificate(out byte[] signDer));
            Assert.Equal(sign.RawData, signDer);
            Assert.Equal(RC.OK, card.GetDigitalSigningCertificate(out X509Certificate2 signing));
            Assert.Equal(sign.Thumbprint, signing.Thumbprint);
            Assert.Equal(RC.NOT_FOUND, card.GetCardEncryptionCertificate(out byte[] _));
            Assert.Equal(RC.NOT_FOUND, card.GetCardEncryptionCertificate(out X509Certificate2 _));
            Assert.Equal(RC.NOT_FOUND, card.GetCardAuthenticationCertificate(out byte[] _));
            Assert.Equal(RC.NOT_FOUND, card.GetCardAuthenticationCertificate(out X509Certificate2 _));
            Assert.Equal(SmartCardContentValidity.VALID, card.CheckContentValidity());

            // Reserved content: missing, then issued into slots 1A / 1C and moved to the live slots.
            Assert.Equal(RC.NOT_PRESENT, card.MoveReservedAssociatedContentToLive(UserPin));
            // After the move, the role getters return the reserved certificates instead of the
            // ones imported earlier, and enumeration lists exactly 9A and 9C.
            X509Certificate2 reservedAuth = IssueIntoReservedSlot(live.ReaderName, CIVKeyType.CIV_RESERVED_27);
            X509Certificate2 reservedSign = IssueIntoReservedSlot(live.ReaderName, CIVKeyType.CIV_RESERVED_29);
            Assert.Equal(RC.OK, card.MoveReservedAssociatedContentToLive(UserPin));
            Assert.Equal(RC.OK, card.EnumerateAssociatedAppletContent(out List<string> labels));
            Assert.Equal(new[] { "9A", "9C" }, labels.OrderBy(l => l));
            Assert.Equal(RC.OK, card.GetCardHolderAuthenticationCertificate(out X509Certificate2 movedAuth));
            Assert.Equal(reservedAuth.Thumbprint, movedAuth.Thumbprint);
            Assert.Equal(RC.OK, card.GetDigitalSigningCertificate(out byte[] movedSign));
            Assert.Equal(reservedSign.RawData, movedSign);

            // A second delete of the same slot returns NOT_FOUND, not OK.
            Assert.Equal(RC.OK, card.DeleteAssociatedAppletContentByAssociationLabel("9A", UserPin));
            Assert.Equal(RC.NOT_FOUND, card.DeleteAssociatedAppletContentByAssociationLabel("9A", UserPin));
            Assert.Equal(RC.OK, card.DeleteAllAssociatedAppletContent(UserPin));
            Assert.Equal(RC.NOTHING_ENUMERATED, card.EnumerateAssociatedAppletContent(out _));
            // Cache clearance and repair are not implemented on this path.
            Assert.Equal(SmartCardCacheClearance.SCardCacheClearResult.NOT_IMPLEMENTED, card.CacheClearance(UserPin));
            Assert.Equal(SmartCardRepairDetails.SmartCardRepairStatus.CARD_REPAIR_NOT_IMPLEMENTED, card.RepairSmartCard(UserPin));
        }

        [Fact]
        public void CivCardPinRetriesChangeLockAndUnblock()
        {
            using LiveCard live = LiveCard.Insert(CivAtr, 1);
            AgnosticSmartCard card = live.Card;
            int retries = 0;

            // retries reports the tries left for the user type checked: 3 after a success, 2 after
            // one wrong user PIN. A wrong admin PIN then also leaves 2 on the admin counter, and
            // the correct admin PIN resets it to 3.
            Assert.Equal(RC.OK, card.ValidatePin(SmartCardUserType.USER, UserPin, ref retries));
            Assert.Equal(3, retries);
            Assert.Equal(RC.PIN_INCORRECT, card.ValidatePin(SmartCardUserType.USER, "11111111", ref retries));
            Assert.Equal(2, retries);
            Assert.Equal(RC.PIN_INCORRECT, card.ValidatePin(SmartCardUserType.ADMIN, "11111111", ref retries));
            Assert.Equal(2, retries);
            Assert.Equal(RC.OK, card.ValidatePin(SmartCardUserType.ADMIN, AdminPin, ref retries));
            Assert.Equal(3, retries);

            Assert.Equal(RC.ARGUMENT, card.ChangeUserPin(UserPin, "2468")); // PIV PINs have 6 to 8 digits
            Assert.Equal(RC.OK, card.ChangeUserPin(UserPin, "24681357"));
            Assert.Equal(RC.OK, card.ChangeAdminPin(AdminPin, "99887766"));
            // The admin PIN is changed back so AdminPin still unblocks below.
            Assert.Equal(RC.OK, card.ChangeAdminPin("99887766", AdminPin));

            Assert.Equal(RC.OK, card.LockUserPin());
            // Once locked, even the current user PIN returns FALSE with 0 tries. Unblocking with
            // the admin PIN sets the user PIN back to UserPin and restores 3 tries.
            Assert.Equal(RC.FALSE, card.ValidatePin(SmartCardUserType.USER, "24681357", ref retries));
            Assert.Equal(0, retries);
            Assert.Equal(RC.OK, card.UnblockUserPin(AdminPin, UserPin));
            Assert.Equal(RC.OK, card.ValidatePin(SmartCardUserType.USER, UserPin, ref retries));
            Assert.Equal(3, retries);
        }

        /// <summary>
        /// Personalisation step outside the API: pre-issues a reserved slot (key pair + certificate)
        /// through the CIV plug-in that the registry loaded.
        /// </summary>
        private static X509Certificate2 IssueIntoReservedSlot(string readerName, CIVKeyType slot)
        {
            // Single throws unless exactly one registry entry has this UniqueID. Tag holds the
            // plug-in object, which exists only after LiveCard.Insert has run EnsureRegistry.
            SmartCardDLLEntry entry = SmartCardConfigXMLUtils.smartCardRegistry.SCardDLLEntryReg
                .SelectMany(c => c.SmartCardDLLEntries).Single(e => e.UniqueID == "StandIn.CIV");
            // Each call gets a new processor instance, and it is not released here.
            var civ = (ICIVAPISmartCardProcessor)((ISCardProcessorPlugin)entry.Tag).GetProcessorInstance();
            // The CIV API takes the PIN as ASCII bytes.
            byte[] pin = Encoding.ASCII.GetBytes(UserPin);
            Assert.Equal(PIVAPIReturnCode.PIV_OK, civ.GenerateKeyPairAndCSR(readerName, pin, slot, AlgoId.ALG_ID_1024_KEY_RSA,
                                                                            "CN=Reserved " + slot.ToStringValue(), out byte[] csr));
            // The CSR comes back as DER bytes; Base64 encoding makes TestCa.Issue take its non-PEM
            // branch.
            X509Certificate2 cert = TestCa.Issue(Convert.ToBase64String(csr));
            // The format is BASE64_PEM, but the bytes are bare Base64 of the DER without header
            // lines.
            Assert.Equal(PIVAPIReturnCode.PIV_OK, civ.ImportX509Certificate(readerName, pin, slot, CertFormat.PIV_CERT_FORMAT_BASE64_PEM,
                                                                            Encoding.ASCII.GetBytes(Convert.ToBase64String(cert.RawData))));
            return cert;
        }
    }
}
