// STAND-IN for a vendor smart-card middleware plug-in DLL (outside this product; see README.md
// "Stand-ins (stubs/)"). It keeps each card's key containers, PINs and certificate cache in memory,
// keyed by reader name, for the life of the process, and does the real work with
// System.Security.Cryptography: RSA key pairs, PKCS#10 requests, certificate/key matching.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using HSSmartCardProcessor;
using HSUtils;
using HSWinSCard;
using NLog;
using SCardCategories;
using SCardMWInterface;
using SelleMex;
using SmartCardInfo;

namespace StandInPlugins
{
    /// <summary>
    /// Vendor-middleware plug-in. Registry settings UserPin, AdminPin and PinTries give a new card's PINs.
    /// </summary>
    public class MiddlewareProcessorPlugin : ISCardProcessorPlugin
    {
        private static readonly Dictionary<string, MiddlewareCard> cards = new Dictionary<string, MiddlewareCard>();
        private readonly StandInPinSettings _pinSettings;

        public MiddlewareProcessorPlugin(string uniqueID, Dictionary<string, string> settings)
        {
            UniqueID = uniqueID;
            _pinSettings = StandInPinSettings.FromSettings(settings);
        }

        public string UniqueID { get; }

        /// <summary>
        /// Instances are handed out per card and released again (AgnosticSmartCard.Update).
        /// </summary>
        public SCardProcessorPluginFlags PluginFlags => SCardProcessorPluginFlags.SCARD_SUPPORTS_ONGOING_INSTANCE_HANDLING;

        /// <summary>
        /// A new, initialised processor. With card info (non-LEGACY cards) it applies that card's
        /// applets and, for ALL_3_0 cards, the PIV PIN format (6 to 8 digits).
        /// </summary>
        public object GetProcessorInstance(Dictionary<string, string> instanceArguments = null, ISCardInfo cardInfo = null)
        {
            MiddlewareProcessor processor = new MiddlewareProcessor(this, cardInfo);
            processor.InitializeProcessor(instanceArguments);
            return processor;
        }

        public CommonReturnCode ReleaseProcessorInstance(ref object processorInstance)
        {
            if (processorInstance == null)
                return CommonReturnCode.OK;
            if (!(processorInstance is MiddlewareProcessor processor))
                return CommonReturnCode.ARGUMENT;
            processor.UninitializeProcessor();
            processorInstance = null;
            return CommonReturnCode.OK;
        }

        /// <summary>
        /// The card in the reader; a reader seen for the first time gets a fresh, empty card.
        /// </summary>
        internal MiddlewareCard GetCard(string readerName)
        {
            lock (cards)
            {
                if (!cards.TryGetValue(readerName, out MiddlewareCard card))
                {
                    card = new MiddlewareCard(_pinSettings);
                    cards.Add(readerName, card);
                }
                return card;
            }
        }
    }

    /// <summary>
    /// Middleware processor of one card. Content lives in the plug-in's per-reader store, so a new
    /// instance sees what an earlier one wrote.
    /// </summary>
    public class MiddlewareProcessor : ISCardMiddlewareProcessor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly MiddlewareProcessorPlugin _plugin;
        private readonly ISCardInfo _cardInfo;
        private IAppletInfo _activeApplet;

        internal MiddlewareProcessor(MiddlewareProcessorPlugin plugin, ISCardInfo cardInfo)
        {
            _plugin = plugin;
            _cardInfo = cardInfo;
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

        public CommonReturnCode GetActiveApplet(out IAppletInfo outAppletInfo)
        {
            outAppletInfo = null;
            if (!IsInitialized)
                return CommonReturnCode.NOT_INITIALIZED;
            outAppletInfo = _activeApplet ?? _cardInfo?.CardFeatures?.ActiveAppletDefinition?.Applets?.FirstOrDefault();
            return outAppletInfo == null ? CommonReturnCode.NOT_AVAILABLE : CommonReturnCode.OK;
        }

        public CommonReturnCode SetActiveApplet(IAppletInfo appletInfo)
        {
            if (!IsInitialized)
                return CommonReturnCode.NOT_INITIALIZED;
            if (appletInfo == null)
                return CommonReturnCode.ARGUMENT;
            List<IAppletInfo> known = _cardInfo?.CardFeatures?.ActiveAppletDefinition?.Applets;
            if (known != null && !known.Any(a => a.Name == appletInfo.Name))
                return CommonReturnCode.NOT_FOUND;
            _activeApplet = appletInfo;
            return CommonReturnCode.OK;
        }

        public CommonReturnCode EnumerateKeyContainers(string readerName, out List<string> outKeyContainers)
        {
            List<string> names = new List<string>();
            CommonReturnCode rc = OnCard(readerName, card =>
            {
                names.AddRange(card.Containers.Keys);
                return names.Count == 0 ? CommonReturnCode.NOTHING_ENUMERATED : CommonReturnCode.OK;
            });
            outKeyContainers = names;
            return rc;
        }

        public CommonReturnCode GetSmartCardSerialNumber(string readerName, out string outSerialNumber)
        {
            string serial = null;
            CommonReturnCode rc = OnCard(readerName, card =>
            {
                serial = card.SerialNumber;
                return CommonReturnCode.OK;
            });
            outSerialNumber = serial;
            return rc;
        }

        public CommonReturnCode CreateKeyPairAndCSR(string readerName, string keyContainerName, string userPin,
                                                    CMSCertificateType certType, uint keySize, string CDN, out string outCSR)
        {
            string csr = string.Empty;
            CommonReturnCode rc = CommonReturnCode.ARGUMENT;
            if (!string.IsNullOrWhiteSpace(keyContainerName) && certType != CMSCertificateType.CMS_CERT_TYPE_NONE &&
                (keySize == 1024 || keySize == 2048) && !string.IsNullOrWhiteSpace(CDN))
            {
                rc = OnCard(readerName, card =>
                {
                    CommonReturnCode pinRc = ToReturnCode(card.UserPin.Check(userPin));
                    if (pinRc != CommonReturnCode.OK)
                        return pinRc;
                    X509KeyUsageFlags usage = certType == CMSCertificateType.CMS_CERT_TYPE_CARD_HOLDER
                        ? X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation
                        : X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment;
                    RSA key = RSA.Create((int)keySize);
                    csr = Convert.ToBase64String(StandInCrypto.CreateRequest(key, CDN, usage));
                    // A new key pair replaces the container's old key and certificate.
                    card.Containers[keyContainerName] = new MiddlewareContainer { Key = key, Type = certType };
                    card.Cache.Remove(keyContainerName);
                    return CommonReturnCode.OK;
                });
            }
            outCSR = rc == CommonReturnCode.OK ? csr : string.Empty;
            return rc;
        }

        public CommonReturnCode DeleteAllKeyContainers(string readerName, string userPin)
        {
            return OnCard(readerName, card =>
            {
                CommonReturnCode pinRc = ToReturnCode(card.UserPin.Check(userPin));
                if (pinRc != CommonReturnCode.OK)
                    return pinRc;
                card.Containers.Clear();
                card.Cache.Clear();
                return CommonReturnCode.OK;
            });
        }

        public CommonReturnCode DeleteByKeyContainerName(string readerName, string userPin, string keyContainerName)
        {
            return OnCard(readerName, card =>
            {
                CommonReturnCode pinRc = ToReturnCode(card.UserPin.Check(userPin));
                if (pinRc != CommonReturnCode.OK)
                    return pinRc;
                card.Cache.Remove(keyContainerName ?? string.Empty);
                return keyContainerName != null && card.Containers.Remove(keyContainerName)
                    ? CommonReturnCode.OK : CommonReturnCode.NOT_FOUND;
            });
        }

        public CommonReturnCode ImportCertificate(string readerName, string cspName, string keyContainerName, string userPin,
                                                  CMSCertificateType certType, byte[] certData)
        {
            return OnCard(readerName, card =>
            {
                CommonReturnCode pinRc = ToReturnCode(card.UserPin.Check(userPin));
                if (pinRc != CommonReturnCode.OK)
                    return pinRc;
                if (keyContainerName == null || !card.Containers.TryGetValue(keyContainerName, out MiddlewareContainer container))
                    return CommonReturnCode.NOT_FOUND;
                X509Certificate2 cert = StandInCrypto.ParseCertificate(certData);
                // The certificate must be of the container's type and certify the container's key.
                if (cert == null || certType != container.Type || !StandInCrypto.CertifiesKey(cert, container.Key))
                    return CommonReturnCode.ARGUMENT;
                container.Certificate = cert.RawData;
                card.Cache.Remove(keyContainerName);
                return CommonReturnCode.OK;
            });
        }

        public CommonReturnCode GetCertificateByKeyContainerName(string readerName, string keyContainerName, out byte[] outCertificateData)
        {
            byte[] der = null;
            CommonReturnCode rc = OnCard(readerName, card => ReadCertificate(card, keyContainerName, out der));
            outCertificateData = der;
            return rc;
        }

        public CommonReturnCode GetCertificateByKeyContainerName(string readerName, string keyContainerName, out CertifcateContainer outCertificateContainer)
        {
            CommonReturnCode rc = GetCertificateByKeyContainerName(readerName, keyContainerName, out byte[] der);
            outCertificateContainer = new CertifcateContainer(der == null ? null : X509CertificateLoader.LoadCertificate(der));
            return rc;
        }

        public CommonReturnCode GetCertificateByKeyContainerName(string readerName, string keyContainerName, string keySpec,
                                                                 out byte[] outCertificateData, out string outSubject)
        {
            CommonReturnCode rc = GetCertificateByKeyContainerName(readerName, keyContainerName, out outCertificateData);
            outSubject = outCertificateData == null ? null : X509CertificateLoader.LoadCertificate(outCertificateData).Subject;
            return rc;
        }

        public CommonReturnCode ValidateSmartCardPin(string readerName, SmartCardUserType userType, string pin, ref int retries)
        {
            int left = retries;
            CommonReturnCode rc = OnCard(readerName, card =>
            {
                StandInPin cardPin = userType == SmartCardUserType.USER ? card.UserPin
                                   : userType == SmartCardUserType.ADMIN ? card.AdminPin : null;
                if (cardPin == null)
                    return CommonReturnCode.ARGUMENT;
                CommonReturnCode pinRc = ToReturnCode(cardPin.Check(pin));
                left = cardPin.TriesLeft;
                return pinRc;
            });
            retries = left;
            return rc;
        }

        public CommonReturnCode ChangeSmartCardUserPin(string readerName, string currentPin, string newPin)
        {
            return OnCard(readerName, card => ChangePin(card.UserPin, currentPin, card.UserPin, newPin));
        }

        public CommonReturnCode ChangeSmartCardAdminPin(string readerName, string currentPin, string newPin)
        {
            return OnCard(readerName, card => ChangePin(card.AdminPin, currentPin, card.AdminPin, newPin));
        }

        public CommonReturnCode UnblockSmartCardPin(string readerName, string adminPin, string unblockPin)
        {
            return OnCard(readerName, card => ChangePin(card.AdminPin, adminPin, card.UserPin, unblockPin));
        }

        public CommonReturnCode LockSmartCard(string readerName, string lockPin)
        {
            return OnCard(readerName, card => ToReturnCode(card.UserPin.Check(lockPin)));
        }

        public SmartCardContentValidity CheckSmartCardContentValidity(string readerName, out List<HSKEYCONTINFO> outAliasList)
        {
            List<HSKEYCONTINFO> aliases = new List<HSKEYCONTINFO>();
            CommonReturnCode rc = OnCard(readerName, card =>
            {
                foreach (KeyValuePair<string, MiddlewareContainer> entry in card.Containers)
                    aliases.Add(new HSKEYCONTINFO { KeyContainerName = entry.Key, IsValid = entry.Value.IsValid });
                return CommonReturnCode.OK;
            });
            outAliasList = rc == CommonReturnCode.OK ? aliases : null;
            if (rc != CommonReturnCode.OK)
                return SmartCardContentValidity.ERROR;
            return aliases.Count > 0 && aliases.All(a => a.IsValid) ? SmartCardContentValidity.VALID : SmartCardContentValidity.INVALID;
        }

        public SmartCardCacheClearance.SCardCacheClearResult ClearMinidriverCache(string readerName, string userPin)
        {
            CommonReturnCode rc = OnCard(readerName, card =>
            {
                CommonReturnCode pinRc = ToReturnCode(card.UserPin.Check(userPin));
                if (pinRc == CommonReturnCode.OK)
                    card.Cache.Clear();
                return pinRc;
            });
            return rc == CommonReturnCode.OK ? SmartCardCacheClearance.SCardCacheClearResult.CACHE_CLEARED
                                             : SmartCardCacheClearance.SCardCacheClearResult.CACHE_CLEAR_ERROR;
        }

        /// <summary>
        /// Removes the containers whose content is not valid (no certificate, or one that is expired
        /// or not for the container's key) and empties the cache.
        /// </summary>
        public SmartCardRepairDetails.SmartCardRepairStatus RepairSmartCard(string readerName, string pin)
        {
            CommonReturnCode rc = OnCard(readerName, card =>
            {
                CommonReturnCode pinRc = ToReturnCode(card.UserPin.Check(pin));
                if (pinRc != CommonReturnCode.OK)
                    return pinRc;
                foreach (string name in card.Containers.Where(c => !c.Value.IsValid).Select(c => c.Key).ToList())
                {
                    logger.Info("Repair of the card in " + readerName + " removes key container '" + name + "'");
                    card.Containers.Remove(name);
                }
                card.Cache.Clear();
                return CommonReturnCode.OK;
            });
            return rc == CommonReturnCode.OK ? SmartCardRepairDetails.SmartCardRepairStatus.CARD_REPAIR_COMPLETE
                                             : SmartCardRepairDetails.SmartCardRepairStatus.CARD_REPAIR_FAIL;
        }

        /// <summary>
        /// Runs op on the reader's card under its lock. Bad input data (e.g. a malformed CDN) gives ARGUMENT.
        /// </summary>
        private CommonReturnCode OnCard(string readerName, Func<MiddlewareCard, CommonReturnCode> op)
        {
            if (!IsInitialized)
                return CommonReturnCode.NOT_INITIALIZED;
            if (string.IsNullOrWhiteSpace(readerName))
                return CommonReturnCode.ARGUMENT;
            MiddlewareCard card = _plugin.GetCard(readerName);
            try
            {
                lock (card)
                    return op(card);
            }
            catch (Exception ex) when (ex is CryptographicException || ex is ArgumentException)
            {
                logger.Warn("Middleware stand-in rejected the request for " + readerName + ": " + ex.Message);
                return CommonReturnCode.ARGUMENT;
            }
        }

        /// <summary>
        /// Reads a container's certificate through the minidriver cache.
        /// </summary>
        private static CommonReturnCode ReadCertificate(MiddlewareCard card, string keyContainerName, out byte[] der)
        {
            der = null;
            if (keyContainerName == null)
                return CommonReturnCode.NOT_FOUND;
            if (!card.Cache.TryGetValue(keyContainerName, out der))
            {
                if (!card.Containers.TryGetValue(keyContainerName, out MiddlewareContainer container) || container.Certificate == null)
                    return CommonReturnCode.NOT_FOUND;
                der = container.Certificate;
                card.Cache[keyContainerName] = der;
            }
            return CommonReturnCode.OK;
        }

        /// <summary>
        /// Verifies currentPin against checkPin, then sets targetPin to newPin (and resets its tries).
        /// </summary>
        private CommonReturnCode ChangePin(StandInPin checkPin, string currentPin, StandInPin targetPin, string newPin)
        {
            bool pivFormat = _cardInfo?.Category == SCardCategory.ALL_3_0;
            if (!StandInPin.IsWellFormed(newPin, pivFormat))
                return CommonReturnCode.ARGUMENT;
            CommonReturnCode pinRc = ToReturnCode(checkPin.Check(currentPin));
            if (pinRc == CommonReturnCode.OK)
                targetPin.Set(newPin);
            return pinRc;
        }

        private static CommonReturnCode ToReturnCode(PinCheck check)
        {
            return check == PinCheck.Ok ? CommonReturnCode.OK
                 : check == PinCheck.Wrong ? CommonReturnCode.PIN_INCORRECT : CommonReturnCode.FALSE;
        }
    }

    internal sealed class MiddlewareCard
    {
        public MiddlewareCard(StandInPinSettings pins)
        {
            SerialNumber = "MW" + Convert.ToHexString(RandomNumberGenerator.GetBytes(7));
            UserPin = new StandInPin(pins.UserPin, pins.Tries);
            AdminPin = new StandInPin(pins.AdminPin, pins.Tries);
        }

        public string SerialNumber { get; }
        public StandInPin UserPin { get; }
        public StandInPin AdminPin { get; }
        public Dictionary<string, MiddlewareContainer> Containers { get; } = new Dictionary<string, MiddlewareContainer>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The minidriver's certificate cache (DER by container name), filled on reads.
        /// </summary>
        public Dictionary<string, byte[]> Cache { get; } = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    }

    internal sealed class MiddlewareContainer
    {
        public RSA Key;
        public CMSCertificateType Type;
        public byte[] Certificate;

        public bool IsValid => StandInCrypto.IsValidContent(Key, Certificate);
    }

    internal enum PinCheck { Ok, Wrong, Locked }

    /// <summary>
    /// A card PIN with its retry counter: a wrong PIN spends a try, the right one restores them all,
    /// no tries left means locked (even for the right PIN).
    /// </summary>
    internal sealed class StandInPin
    {
        private readonly int _maxTries;
        private byte[] _value;

        public StandInPin(string value, int maxTries)
        {
            _maxTries = maxTries;
            Set(value);
        }

        public int TriesLeft { get; private set; }

        public PinCheck Check(string pin)
        {
            if (TriesLeft == 0)
                return PinCheck.Locked;
            if (pin != null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(pin), _value))
            {
                TriesLeft = _maxTries;
                return PinCheck.Ok;
            }
            TriesLeft--;
            return PinCheck.Wrong;
        }

        public void Set(string value)
        {
            _value = Encoding.UTF8.GetBytes(value);
            TriesLeft = _maxTries;
        }

        public void Lock()
        {
            TriesLeft = 0;
        }

        /// <summary>
        /// PIV format: 6 to 8 digits; otherwise 4 to 16 characters without white space.
        /// </summary>
        public static bool IsWellFormed(string pin, bool pivFormat)
        {
            if (string.IsNullOrEmpty(pin) || pin.Any(char.IsWhiteSpace))
                return false;
            return pivFormat ? pin.Length >= 6 && pin.Length <= 8 && pin.All(c => c >= '0' && c <= '9')
                             : pin.Length >= 4 && pin.Length <= 16;
        }
    }

    /// <summary>
    /// Initial PINs of a new card, from the plug-in's registry settings.
    /// </summary>
    internal sealed class StandInPinSettings
    {
        public string UserPin;
        public string AdminPin;
        public int Tries;

        public static StandInPinSettings FromSettings(Dictionary<string, string> settings)
        {
            if (settings == null || !settings.TryGetValue("UserPin", out string user) || !settings.TryGetValue("AdminPin", out string admin) ||
                !settings.TryGetValue("PinTries", out string tries) || !int.TryParse(tries, out int count) || count < 1 ||
                string.IsNullOrEmpty(user) || string.IsNullOrEmpty(admin))
                throw new ArgumentException("Plug-in settings UserPin, AdminPin and PinTries (> 0) are required");
            return new StandInPinSettings { UserPin = user, AdminPin = admin, Tries = count };
        }
    }

    internal static class StandInCrypto
    {
        /// <summary>
        /// A DER PKCS#10 request for the subject, signed with the key (SHA-256, PKCS#1), with a key usage extension.
        /// </summary>
        public static byte[] CreateRequest(RSA key, string subject, X509KeyUsageFlags usage)
        {
            CertificateRequest request = new CertificateRequest(new X500DistinguishedName(subject), key,
                                                                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509KeyUsageExtension(usage, true));
            return request.CreateSigningRequest();
        }

        /// <summary>
        /// A certificate from PEM text, bare Base64 text or DER bytes; null when it is none of these.
        /// </summary>
        public static X509Certificate2 ParseCertificate(byte[] data)
        {
            if (data == null || data.Length == 0)
                return null;
            try
            {
                string text = Encoding.ASCII.GetString(data);
                if (text.Contains("-----BEGIN CERTIFICATE-----"))
                    return X509Certificate2.CreateFromPem(text);
                string base64 = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
                byte[] der = new byte[base64.Length];
                if (Convert.TryFromBase64String(base64, der, out int length))
                    return X509CertificateLoader.LoadCertificate(der.AsSpan(0, length));
                return X509CertificateLoader.LoadCertificate(data);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        public static bool CertifiesKey(X509Certificate2 cert, RSA key)
        {
            return key != null && cert.PublicKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(key.ExportSubjectPublicKeyInfo());
        }

        /// <summary>
        /// A key with a current certificate for it.
        /// </summary>
        public static bool IsValidContent(RSA key, byte[] certificate)
        {
            if (key == null || certificate == null)
                return false;
            X509Certificate2 cert = X509CertificateLoader.LoadCertificate(certificate);
            DateTime now = DateTime.Now;
            return CertifiesKey(cert, key) && cert.NotBefore <= now && now <= cert.NotAfter;
        }
    }
}
