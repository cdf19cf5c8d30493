// STAND-IN for a vendor PKCS#11 content-processor plug-in DLL (outside this product; see README.md
// "Stand-ins (stubs/)"). It only hands on the card's PKCS#11 module, named by the registry setting
// ModulePath (libopencryptoki.so.0 here), loaded through the project's own PKCS11Wrapper; all card
// work is done by SelleMex (AGSCardP11CSPWrapper, P11CSPKeyContainerHandler) against that module.
using System.Collections.Generic;
using HSPKCS11Utils;
using HSPKCS11Wrapper;
using HSSmartCardProcessor;
using HSUtils;
using HSWinSCard;
using NLog;
using SmartCardInfo;

namespace StandInPlugins
{
    /// <summary>
    /// PKCS#11 content-processor plug-in. Registry setting ModulePath names the PKCS#11 module.
    /// </summary>
    public class Pkcs11ContentProcessorPlugin : ISCardProcessorPlugin
    {
        // A module is loaded and initialised once per process, so every plug-in shares its wrapper.
        private static readonly Dictionary<string, PKCS11Wrapper> wrappers = new Dictionary<string, PKCS11Wrapper>();

        public Pkcs11ContentProcessorPlugin(string uniqueID, Dictionary<string, string> settings)
        {
            UniqueID = uniqueID;
            ModulePath = (settings != null && settings.TryGetValue("ModulePath", out string path)) ? path : null;
        }

        public string UniqueID { get; }

        public string ModulePath { get; }

        public SCardProcessorPluginFlags PluginFlags => SCardProcessorPluginFlags.SCARD_SUPPORTS_ONGOING_INSTANCE_HANDLING;

        public object GetProcessorInstance(Dictionary<string, string> instanceArguments = null, ISCardInfo cardInfo = null)
        {
            Pkcs11ContentProcessor processor = new Pkcs11ContentProcessor(this);
            processor.InitializeProcessor(instanceArguments);
            return processor;
        }

        public CommonReturnCode ReleaseProcessorInstance(ref object processorInstance)
        {
            if (processorInstance == null)
                return CommonReturnCode.OK;
            if (!(processorInstance is ISCardProcessor processor))
                return CommonReturnCode.ARGUMENT;
            processor.UninitializeProcessor();
            processorInstance = null;
            return CommonReturnCode.OK;
        }

        /// <summary>The shared wrapper of the module (loaded on first use); null without a ModulePath.</summary>
        internal PKCS11Wrapper GetWrapper()
        {
            if (string.IsNullOrWhiteSpace(ModulePath))
                return null;
            lock (wrappers)
            {
                if (!wrappers.TryGetValue(ModulePath, out PKCS11Wrapper wrapper) || !wrapper.isP11LibraryLoaded)
                {
                    wrapper = new PKCS11Wrapper(ModulePath);
                    wrappers[ModulePath] = wrapper;
                }
                return wrapper;
            }
        }
    }

    /// <summary>
    /// The processor: gives the module's wrapper to the card API. Cryptoki stays initialised for the
    /// process; releasing a processor does not finalise it.
    /// </summary>
    public class Pkcs11ContentProcessor : IP11CardContentProcessor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly Pkcs11ContentProcessorPlugin _plugin;

        public Pkcs11ContentProcessor(Pkcs11ContentProcessorPlugin plugin)
        {
            _plugin = plugin;
            Parent = plugin;
        }

        public bool ReadOnly => false;

        public bool IsInitialized { get; private set; }

        public ISCardProcessorPlugin Parent { get; set; }

        public SCardProcessorFlags ProcessorFlags { get; set; }

        public SCardReaderAttribs CardReaderAttribs => null;

        public PKCS11Wrapper PKCS11WrapperInstance { get; private set; }

        public CommonReturnCode InitializeProcessor(Dictionary<string, string> instanceArguments = null)
        {
            PKCS11WrapperInstance = _plugin.GetWrapper();
            IsInitialized = PKCS11WrapperInstance?.isP11LibraryLoaded ?? false;
            if (!IsInitialized)
                logger.Error("PKCS#11 module '" + _plugin.ModulePath + "' could not be loaded");
            return IsInitialized ? CommonReturnCode.OK : CommonReturnCode.SC_E_MISCONFIG;
        }

        public CommonReturnCode UninitializeProcessor()
        {
            IsInitialized = false;
            return CommonReturnCode.OK;
        }
    }
}
