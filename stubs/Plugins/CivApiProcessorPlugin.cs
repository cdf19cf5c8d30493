// STAND-IN for a CIV API processor plug-in DLL (outside this product; see README.md "Stand-ins
// (stubs/)"). It keeps each card's PIV-style key slots (key pair + certificate) and PINs in memory,
// keyed by reader name, for the life of the process, and does the real work with
// System.Security.Cryptography: RSA key pairs, PKCS#10 requests, certificate/key matching.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using HSPIVAPIWrapper;
using HSSmartCardProcessor;
using HSUtils;
using HSWinSCard;
using NLog;
using SelleMex;
using SmartCardInfo;

namespace StandInPlugins
{
    /// <summary>
    /// CIV API plug-in. Registry settings UserPin, AdminPin and PinTries give a new card's PINs.
    /// </summary>
    public class CivApiProcessorPlugin : ISCardProcessorPlugin
    {
        private static readonly Dictionary<string, CivCard> cards = new Dictionary<string, CivCard>();
        private readonly StandInPinSettings _pinSettings;

        public CivApiProcessorPlugin(string uniqueID, Dictionary<string, string> settings)
        {
            UniqueID = uniqueID;
            _pinSettings = StandInPinSettings.FromSettings(settings);
        }

        public string UniqueID { get; }

        public SCardProcessorPluginFlags PluginFlags => SCardProcessorPluginFlags.SCARD_SUPPORTS_ONGOING_INSTANCE_HANDLING;

        public object GetProcessorInstance(Dictionary<string, string> instanceArguments = null, ISCardInfo cardInfo = null)
        {
            CivApiProcessor processor = new CivApiProcessor(this);
            processor.InitializeProcessor(instanceArguments);
            return processor;
        }

        public CommonReturnCode ReleaseProcessorInstance(ref object processorInstance)
        {
            if (processorInstance == null)
                return CommonReturnCode.OK;
            if (!(processorInstance is CivApiProcessor processor))
                return CommonReturnCode.ARGUMENT;
            processor.UninitializeProcessor();
            processorInstance = null;
            return CommonReturnCode.OK;
        }

        /// <summary>
        /// The card in the reader; a reader seen for the first time gets a fresh, empty card.
        /// </summary>
        internal CivCard GetCard(string readerName)
        {
            lock (cards)
            {
                if (!cards.TryGetValue(readerName, out CivCard card))
                {
                    card = new CivCard(_pinSettings);
                    cards.Add(readerName, card);
                }
                return card;
            }
        }
    }

    /// <summary>
    /// CIV API processor. New PINs must have the PIV format (6 to 8 digits).
    /// </summary>
    public class CivApiProcessor : ICIVAPISmartCardProcessor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly CivApiProcessorPlugin _plugin;

        internal CivApiProcessor(CivApiProcessorPlugin plugin)
        {
            _plugin = plugin;
            Parent = plugin;
        }

        public bool ReadOnly => false;
        public bool IsInitialized { get; private set; }
        public ISCardProcessorPlugin Parent { get; set; }
        public SCardProcessorFlags ProcessorFlags { get; set; }

        /// <summary>
        /// Always null: every call names its reader.
        /// </summary>
        public SCardReaderAttribs CardReaderAttribs => null;

        public CommonReturnCode InitializeProcessor(Dictionary<string, string> instanceArguments = null)
        {
            IsInitialized = true;
            return CommonReturnCode.OK;
        }

        public CommonReturnCode UninitializeProcessor()
        {
            IsInitialized = false;
            return CommonReturnCode.OK;
        }

        public PIVAPIReturnCode GetAllX509Certificates(string readerName, out Dictionary<string, byte[]> outCertificates)
        {
            Dictionary<string, byte[]> certs = new Dictionary<string, byte[]>();
            PIVAPIReturnCode rc = OnCard(readerName, card =>
            {
                foreach (KeyValuePair<CIVKeyType, CivSlot> slot in card.Slots.Where(s => s.Value.Certificate != null))
                    certs.Add(slot.Key.ToStringValue(), slot.Value.Certificate);
                return certs.Count == 0 ? PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND : PIVAPIReturnCode.PIV_OK;
            });
            outCertificates = certs;
            return rc;
        }

        public PIVAPIReturnCode GetCardSerialNumber(string readerName, out string outSerialNumber)
        {
            string serial = null;
            PIVAPIReturnCode rc = OnCard(readerName, card =>
            {
                serial = card.SerialNumber;
                return PIVAPIReturnCode.PIV_OK;
            });
            outSerialNumber = serial;
            return rc;
        }

        public PIVAPIReturnCode GetCardContext(string readerName, out byte[] outCardContext)
        {
            byte[] context = null;
            PIVAPIReturnCode rc = OnCard(readerName, card =>
            {
                context = (byte[])card.UniqueReference.Clone();
                return PIVAPIReturnCode.PIV_OK;
            });
            outCardContext = context;
            return rc;
        }

        public PIVAPIReturnCode GenerateKeyPairAndCSR(string readerName, byte[] pin, CIVKeyType keyType, AlgoId algoId, string CDN, out byte[] outCSR)
        {
            byte[] csr = null;
            int keySize = algoId == AlgoId.ALG_ID_1024_KEY_RSA ? 1024 : algoId == AlgoId.ALG_ID_2048_KEY_RSA ? 2048 : 0;
            PIVAPIReturnCode rc = PIVAPIReturnCode.PIV_INVALID_ARGUMENT;
            if (IsSlot(keyType) && keySize != 0 && !string.IsNullOrWhiteSpace(CDN))
            {
                rc = OnCard(readerName, card =>
                {
                    PIVAPIReturnCode pinRc = ToReturnCode(card.UserPin.Check(Ascii(pin)));
                    if (pinRc != PIVAPIReturnCode.PIV_OK)
                        return pinRc;
                    RSA key = RSA.Create(keySize);
                    csr = StandInCrypto.CreateRequest(key, CDN, KeyUsageOf(keyType));
                    // A new key pair replaces the slot's old key and certificate.
                    card.Slots[keyType] = new CivSlot { Key = key };
                    return PIVAPIReturnCode.PIV_OK;
                });
            }
            outCSR = rc == PIVAPIReturnCode.PIV_OK ? csr : null;
            return rc;
        }

        public PIVAPIReturnCode DeleteAllCardContent(string readerName, byte[] pin)
        {
            return OnCard(readerName, card =>
            {
                PIVAPIReturnCode pinRc = ToReturnCode(card.UserPin.Check(Ascii(pin)));
                if (pinRc == PIVAPIReturnCode.PIV_OK)
                    card.Slots.Clear();
                return pinRc;
            });
        }

        public PIVAPIReturnCode DeleteKeyAndAssociatedContent(string readerName, byte[] pin, CIVKeyType keyType)
        {
            return OnCard(readerName, card =>
            {
                PIVAPIReturnCode pinRc = ToReturnCode(card.UserPin.Check(Ascii(pin)));
                if (pinRc != PIVAPIReturnCode.PIV_OK)
                    return pinRc;
                return card.Slots.Remove(keyType) ? PIVAPIReturnCode.PIV_OK : PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND;
            });
        }

        /// <summary>
        /// certData is the Base64 body of a PEM certificate (PEM armour tolerated); the certificate
        /// must certify the key already in the slot.
        /// </summary>
        public PIVAPIReturnCode ImportX509Certificate(string readerName, byte[] pin, CIVKeyType keyType, CertFormat format, byte[] certData)
        {
            if (format != CertFormat.PIV_CERT_FORMAT_BASE64_PEM || certData == null)
                return PIVAPIReturnCode.PIV_INVALID_ARGUMENT;
            return OnCard(readerName, card =>
            {
                PIVAPIReturnCode pinRc = ToReturnCode(card.UserPin.Check(Ascii(pin)));
                if (pinRc != PIVAPIReturnCode.PIV_OK)
                    return pinRc;
                if (!card.Slots.TryGetValue(keyType, out CivSlot slot))
                    return PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND;
                X509Certificate2 cert = StandInCrypto.ParseCertificate(certData);
                if (cert == null || !StandInCrypto.CertifiesKey(cert, slot.Key))
                    return PIVAPIReturnCode.PIV_INVALID_ARGUMENT;
                slot.Certificate = cert.RawData;
                return PIVAPIReturnCode.PIV_OK;
            });
        }

        /// <summary>
        /// Moves key and certificate to toKeyType (replacing what was there) and empties fromKeyType.
        /// </summary>
        public PIVAPIReturnCode MoveKeyAndAssociatedContent(string readerName, byte[] pin, CIVKeyType fromKeyType, CIVKeyType toKeyType)
        {
            if (!IsSlot(fromKeyType) || !IsSlot(toKeyType) || fromKeyType == toKeyType)
                return PIVAPIReturnCode.PIV_INVALID_ARGUMENT;
            return OnCard(readerName, card =>
            {
                PIVAPIReturnCode pinRc = ToReturnCode(card.UserPin.Check(Ascii(pin)));
                if (pinRc != PIVAPIReturnCode.PIV_OK)
                    return pinRc;
                if (!card.Slots.Remove(fromKeyType, out CivSlot slot))
                    return PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND;
                card.Slots[toKeyType] = slot;
                return PIVAPIReturnCode.PIV_OK;
            });
        }

        public PIVAPIReturnCode GetX509Certificate(string readerName, CIVKeyType keyType, out byte[] outCertificateData)
        {
            byte[] der = null;
            PIVAPIReturnCode rc = OnCard(readerName, card =>
            {
                der = card.Slots.TryGetValue(keyType, out CivSlot slot) ? slot.Certificate : null;
                return der == null ? PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND : PIVAPIReturnCode.PIV_OK;
            });
            outCertificateData = der;
            return rc;
        }

        public PIVAPIReturnCode GetX509Certificate(string readerName, CIVKeyType keyType, out X509Certificate2 outCertificate)
        {
            PIVAPIReturnCode rc = GetX509Certificate(readerName, keyType, out byte[] der);
            outCertificate = der == null ? null : X509CertificateLoader.LoadCertificate(der);
            return rc;
        }

        /// <summary>
        /// outWhitelistFormatCount is always 0: this card keeps no PIN format whitelist.
        /// </summary>
        public PIVAPIReturnCode VerifyAdminPin(string readerName, byte[] pin, out int outRetries, out int outWhitelistFormatCount)
        {
            return VerifyPin(readerName, pin, false, out outRetries, out outWhitelistFormatCount);
        }

        public PIVAPIReturnCode VerifyUserPin(string readerName, byte[] pin, out int outRetries, out int outWhitelistFormatCount)
        {
            return VerifyPin(readerName, pin, true, out outRetries, out outWhitelistFormatCount);
        }

        public PIVAPIReturnCode ChangeUserPin(string readerName, byte[] currentPin, byte[] newPin)
        {
            return OnCard(readerName, card => ChangePin(card.UserPin, currentPin, card.UserPin, newPin));
        }

        public PIVAPIReturnCode ChangeAdminPin(string readerName, byte[] currentPin, byte[] newPin)
        {
            return OnCard(readerName, card => ChangePin(card.AdminPin, currentPin, card.AdminPin, newPin));
        }

        public PIVAPIReturnCode UnblockUserPin(string readerName, byte[] adminPin, byte[] unblockPin)
        {
            return OnCard(readerName, card => ChangePin(card.AdminPin, adminPin, card.UserPin, unblockPin));
        }

        public PIVAPIReturnCode LockUserPin(string readerName)
        {
            return OnCard(readerName, card =>
            {
                card.UserPin.Lock();
                return PIVAPIReturnCode.PIV_OK;
            });
        }

        /// <summary>
        /// VALID when the card holds content and every slot has a current certificate for its key.
        /// </summary>
        public SmartCardContentValidity ValidateCardContent(string readerName)
        {
            bool valid = false;
            PIVAPIReturnCode rc = OnCard(readerName, card =>
            {
                valid = card.Slots.Count > 0 && card.Slots.Values.All(s => StandInCrypto.IsValidContent(s.Key, s.Certificate));
                return PIVAPIReturnCode.PIV_OK;
            });
            if (rc != PIVAPIReturnCode.PIV_OK)
                return SmartCardContentValidity.ERROR;
            return valid ? SmartCardContentValidity.VALID : SmartCardContentValidity.INVALID;
        }

        private PIVAPIReturnCode VerifyPin(string readerName, byte[] pin, bool user, out int outRetries, out int outWhitelistFormatCount)
        {
            int left = -1;
            PIVAPIReturnCode rc = OnCard(readerName, card =>
            {
                StandInPin cardPin = user ? card.UserPin : card.AdminPin;
                PIVAPIReturnCode pinRc = ToReturnCode(cardPin.Check(Ascii(pin)));
                left = cardPin.TriesLeft;
                return pinRc;
            });
            outRetries = left;
            outWhitelistFormatCount = 0;
            return rc;
        }

        /// <summary>
        /// Runs op on the reader's card under its lock. Bad input data (e.g. a malformed CDN) gives PIV_INVALID_ARGUMENT.
        /// </summary>
        private PIVAPIReturnCode OnCard(string readerName, Func<CivCard, PIVAPIReturnCode> op)
        {
            if (!IsInitialized)
                return PIVAPIReturnCode.PIV_NOT_INITIALIZED;
            if (string.IsNullOrWhiteSpace(readerName))
                return PIVAPIReturnCode.PIV_INVALID_ARGUMENT;
            CivCard card = _plugin.GetCard(readerName);
            try
            {
                lock (card)
                    return op(card);
            }
            catch (Exception ex) when (ex is CryptographicException || ex is ArgumentException)
            {
                logger.Warn("CIV stand-in rejected the request for " + readerName + ": " + ex.Message);
                return PIVAPIReturnCode.PIV_INVALID_ARGUMENT;
            }
        }

        private static PIVAPIReturnCode ChangePin(StandInPin checkPin, byte[] currentPin, StandInPin targetPin, byte[] newPin)
        {
            string newValue = Ascii(newPin);
            if (!StandInPin.IsWellFormed(newValue, true))
                return PIVAPIReturnCode.PIV_INVALID_ARGUMENT;
            PIVAPIReturnCode pinRc = ToReturnCode(checkPin.Check(Ascii(currentPin)));
            if (pinRc == PIVAPIReturnCode.PIV_OK)
                targetPin.Set(newValue);
            return pinRc;
        }

        private static bool IsSlot(CIVKeyType keyType)
        {
            return keyType != CIVKeyType.NULL && Enum.IsDefined(keyType);
        }

        private static X509KeyUsageFlags KeyUsageOf(CIVKeyType keyType)
        {
            switch (keyType)
            {
                case CIVKeyType.CIV_CL_DECIPHERMENT:
                case CIVKeyType.CIV_CL_ENC_MGMT:
                case CIVKeyType.CIV_KEY_MANK1:
                case CIVKeyType.CIV_KEY_MANK2:
                case CIVKeyType.CIV_KEY_MANK3:
                    return X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment;
                case CIVKeyType.CIV_CL_PIV_SIG:
                case CIVKeyType.CIV_RESERVED_29:
                    return X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation;
                default:
                    return X509KeyUsageFlags.DigitalSignature;
            }
        }

        private static string Ascii(byte[] pin)
        {
            return pin == null ? null : Encoding.ASCII.GetString(pin);
        }

        private static PIVAPIReturnCode ToReturnCode(PinCheck check)
        {
            return check == PinCheck.Ok ? PIVAPIReturnCode.PIV_OK
                 : check == PinCheck.Wrong ? PIVAPIReturnCode.PIV_PIN_INCORRECT : PIVAPIReturnCode.PIV_PIN_LOCKED;
        }
    }

    internal sealed class CivCard
    {
        public CivCard(StandInPinSettings pins)
        {
            SerialNumber = "CIV" + Convert.ToHexString(RandomNumberGenerator.GetBytes(7));
            UniqueReference = RandomNumberGenerator.GetBytes(16);
            UserPin = new StandInPin(pins.UserPin, pins.Tries);
            AdminPin = new StandInPin(pins.AdminPin, pins.Tries);
        }

        public string SerialNumber { get; }

        /// <summary>
        /// The card's unique reference data (a random 16-byte identifier fixed at issue).
        /// </summary>
        public byte[] UniqueReference { get; }
        public StandInPin UserPin { get; }
        public StandInPin AdminPin { get; }
        public Dictionary<CIVKeyType, CivSlot> Slots { get; } = new Dictionary<CIVKeyType, CivSlot>();
    }

    internal sealed class CivSlot
    {
        public RSA Key;
        public byte[] Certificate;
    }
}
