/*
 * Wraps a smart card's PKCS#11 token behind the card-processor interfaces and routes each card
 * operation through a key container handler: serial number, association labels, certificate read
 * and import, key pair and CSR creation, content deletion, and PIN change, unblock, verify and
 * lock. InitializeProcessor must run first. It gets the content processor from the DLL entry's
 * plugin tag, hands it to the handler, takes the processor's PKCS#11 wrapper, starts Cryptoki if
 * needed, and builds the P11SupportedCard that every later operation passes on. Each public
 * operation fills a P11ActionRequestResponse with that card, login flags and an optional PIN, then
 * passes a local function to PKCS11Utilities.ExecuteP11Action, which calls it with a session. The
 * local function writes its result into a captured local, and a finally block copies that local to
 * the out parameter. Exceptions are caught, logged through NLog and returned as codes rather than
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HSPIVCIVUtils;
using HSPKCS11Wrapper;
using HSPKCS11Utils;
using SmartCardInfo;
using HSSmartCardProcessor;
using HSUtils;
using HSWinSCard;
using System.Security.Cryptography.X509Certificates;
using NLog;

namespace SelleMex
{
    /// <summary>
    /// Serves both IAGSCardP11Wrapper and ISCardProcessor from one object. The constructor only
    /// stores the reader, card-info and DLL-entry inputs. The processor, handler, wrapper and
    /// supported card fields stay null until InitializeProcessor sets them, and most operations
    /// dereference them without checking.
    /// </summary>
    internal class AGSCardP11CSPWrapper : IAGSCardP11Wrapper, ISCardProcessor
    {
        /// <summary>
        /// Lock object used only by the Parent and ProcessorFlags accessors. No other member takes
        /// it, including InitializeProcessor when it replaces _p11ccproc.
        /// </summary>
        private Object _guard = new Object();
        /// <summary>
        /// Set from the content processor's PKCS11WrapperInstance during InitializeProcessor. The
        /// same instance also serves as the lock around the check-and-initialize Cryptoki step.
        /// </summary>
        private PKCS11Wrapper _P11Wrapper;
        /// <summary>
        /// Supplies SmartCardInformation for building the supported card, and the applet list that
        /// GetActiveApplet and SetActiveApplet use to decide whether the handler needs to be
        /// involved.
        /// </summary>
        private SmartCardInfoAssociation _SCardInfoAssoc;
        /// <summary>
        /// Its Tag must hold an ISCardProcessorPlugin that creates the content processor. Its
        /// UniqueID is exposed through DLLEntryUniqueID, and its contents are dumped to text for
        /// InitializeProcessor's error messages.
        /// </summary>
        private SmartCardDLLEntry _SCardDLLEntry;
        /// <summary>
        /// Created fresh on each InitializeProcessor call that gets past the processor lookup.
        /// Every card operation in this class delegates its real work to this handler.
        /// </summary>
        private P11CSPKeyContainerHandler _P11CSPKeyContHndlr;
        /// <summary>
        /// Assigned only after BuildP11SupportedCard returns SC_OK, so a failed InitializeProcessor
        /// leaves whatever value was there before (null on a first attempt). Every action copies it
        /// into options.supportedCard.
        /// </summary>
        private P11SupportedCard _P11SupportedCard;
        /// <summary>
        /// Its CardReaderName is the key used to find the PKCS#11 slot. The setter only swaps the
        /// field, so a new value has no effect on an already built supported card until
        /// InitializeProcessor runs again.
        /// </summary>
        private SCardReaderAttribs _cardReaderAttribs;
        /// <summary>
        /// Content processor obtained from the plugin. The ReadOnly, Parent, ProcessorFlags and
        /// IsInitialized members all delegate to it and fall back to defaults while it is null.
        /// </summary>
        private IP11CardContentProcessor _p11ccproc;

        /// <summary>
        /// Constructor for AGSCardP11CSPWrapper initalization with cardReaderAttribs, SmartCardInfoAssociation, and SmartCardDLLEntry provided
        /// </summary>
        /// <param name="cardReaderAttribs">A provided SCardReaderAttribs</param>
        /// <param name="SCardInfoAssoc">A provided SmartCardInfo.SmartCardInfoAssociation</param>
        /// <param name="DLLEntry">A provided SmartCardDLLEntry</param>
        public AGSCardP11CSPWrapper(SCardReaderAttribs cardReaderAttribs, SmartCardInfoAssociation SCardInfoAssoc, SmartCardDLLEntry DLLEntry)
        {
            // No PKCS#11 or card work happens here; the three inputs are only kept for
            // InitializeProcessor and the applet methods.
            _cardReaderAttribs = cardReaderAttribs;
            _SCardInfoAssoc = SCardInfoAssoc;
            _SCardDLLEntry = DLLEntry;
        }

        public bool ReadOnly
        {
            get
            {
                // Reports false, not read-only, while no processor has been created yet.
                return _p11ccproc?.ReadOnly ?? false;
            }
        }

        /// <summary>
        /// Gets or sets the parent ISCardProcessorPlugin
        /// 
        /// Gets the parent ISCardProcessorPlugin
        /// Sets the parent ISCardProcessorPlugin
        /// </summary>
        public virtual ISCardProcessorPlugin Parent
        {
            get
            {
                lock (_guard)
                {
                    // Returns null before InitializeProcessor, and the setter below quietly drops
                    // the value in that state, so a parent assigned too early is lost.
                    return (_p11ccproc != null) ? _p11ccproc.Parent : null;
                }
            }

            set
            {
                lock (_guard)
                {
                    if (_p11ccproc != null)
                    {
                        _p11ccproc.Parent = value;
                    }
                }
            }
        }

        /// <summary>
        ///  Gets or sets the SCardProcessorFlags
        /// 
        /// Gets the SCardProcessorFlags
        /// Sets the SCardProcessorFlags
        /// </summary>
        public virtual SCardProcessorFlags ProcessorFlags
        {
            get
            {
                lock (_guard)
                {
                    // Reports NONE while no processor exists. Setting the flags
                    // before initialization is silently ignored.
                    return (_p11ccproc != null) ? _p11ccproc.ProcessorFlags : SCardProcessorFlags.NONE;
                }
            }

            set
            {
                lock (_guard)
                {
                    if (_p11ccproc != null)
                    {
                        _p11ccproc.ProcessorFlags = value;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a boolean value if the processor is initilized
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                // Both layers must agree. For example, a processor that reports initialized over a
                // wrapper whose isInitialized is false gives false, and a null processor gives
                // false without looking at the wrapper.
                if (!(_p11ccproc?.IsInitialized ?? false))
                {
                    return false;
                }

                return _P11Wrapper?.isInitialized ?? false;
            }

        }
        /// <summary>
        /// Gets and Sets the SCardReaderAttribs
        /// </summary>
        public SCardReaderAttribs CardReaderAttribs
        {
            get
            {
                return _cardReaderAttribs;
            }

            set
            {
                // Replacing the attributes here does not rebuild _P11SupportedCard; only
                // InitializeProcessor reads CardReaderName.
                _cardReaderAttribs = value;
            }
        }

        /// <summary>
        /// Provides an ability to pass an optional arguments to the processor provided from a persisted storage (database or xml file for example). It is assumed that 
        /// the values will vary depending upon the implementing processor and how the instanceArguments argument is useda
        /// 
        /// NOTE: when this method is called and a exception has occurred in this method, ensure the generated exception details pertaining to the exception
        /// and any additional details in how to resolve the issue is built inside the exception message.
        /// </summary>
        /// <param name="instanceArguments">instance arguments</param>
        /// <returns></returns>
        public CommonReturnCode InitializeProcessor(Dictionary<string, string> instanceArguments)
        {
            // Starts at SC_OK so that a fully successful run returns it unchanged. The catch block
            // makes sure any failure ends with a non-OK code.
            CommonReturnCode commonRV = CommonReturnCode.SC_OK;
            PKCS11ReturnCode p11RV = PKCS11ReturnCode.CKR_OK;
            P11SupportedCard tmpSupportedCard = null;

            try
            {
                // A null entry or null tag leaves _p11ccproc null, and at the latest that fails at
                // the PKCS11WrapperInstance read below. A tag or result of the wrong type throws
                // InvalidCastException here. Both cases land in the general branch of the catch.
                _p11ccproc = (IP11CardContentProcessor)((ISCardProcessorPlugin)_SCardDLLEntry?.Tag)?.GetProcessorInstance(instanceArguments, null);
                _P11CSPKeyContHndlr = new P11CSPKeyContainerHandler();

                // The handler is initialized with the processor before the wrapper is read. A
                // non-OK code aborts with a PKCS11Exception whose message includes the dumped DLL
                // entry.
                p11RV = _P11CSPKeyContHndlr.Initialize(_p11ccproc);
                if (p11RV != PKCS11ReturnCode.CKR_OK)
                {
                    string strBuffer = string.Empty;
                    // The dump text is only used to make the exception message identify which DLL
                    // entry failed.
                    DumpDetails.DumpSmartCardDLLEntryToString(_SCardDLLEntry, out strBuffer);
                    throw new PKCS11Exception("Failed to initilize the PKCS#11 CSP Handler for:\n" + strBuffer, p11RV);
                }


                _P11Wrapper = _p11ccproc.PKCS11WrapperInstance;
                // Requires a wrapper whose native PKCS#11 library is already loaded. Otherwise the
                // failure is reported as SC_E_MISCONFIG through a CommonException.
                if ((_P11Wrapper == null) || (!_P11Wrapper.isP11LibraryLoaded))
                {
                    string strBuffer = string.Empty;
                    DumpDetails.DumpSmartCardDLLEntryToString(_SCardDLLEntry, out strBuffer);
                    throw new CommonException("No PKCS11 Wrapper instance is properly configured for:\n" + strBuffer + " ", CommonReturnCode.SC_E_MISCONFIG);
                }

                // Locking the wrapper instance keeps two initializations that share it from
                // interleaving the isInitialized check with C_Finalize and C_Initialize.
                lock (_P11Wrapper)
                {
                    if (!_P11Wrapper.isInitialized)
                    {
                        NLog.LogManager.GetCurrentClassLogger()?.Info("If the following log entry reports an error pertaining to C_Finalize this can be ignored.");
                        // The return value of C_Finalize is ignored. It only clears any Cryptoki
                        // state left in the library before the fresh C_Initialize, and it is
                        // expected to log an error when nothing was initialized.
                        _P11Wrapper.C_Finalize(IntPtr.Zero);

                        // Called with no initialization arguments. A non-OK result becomes a
                        // PKCS11Exception, which the catch maps to a common return code.
                        p11RV = _P11Wrapper.C_Initialize(null);
                        if (p11RV != PKCS11ReturnCode.CKR_OK)
                        {
                            throw new PKCS11Exception("C_Initialize failed", p11RV);
                        }
                    }
                }

                // Runs only after Cryptoki is up, because BuildP11SupportedCard rejects a wrapper
                // whose isInitialized is false.
                commonRV = BuildP11SupportedCard(_cardReaderAttribs.CardReaderName, _P11Wrapper, _cardReaderAttribs, _SCardInfoAssoc.SmartCardInformation, _SCardDLLEntry, out tmpSupportedCard);
                if (commonRV != CommonReturnCode.SC_OK)
                {
                    // BuildP11SupportedCard has already logged its own failure as a warning; this
                    // exception carries its code into the catch below, which logs again.
                    throw new CommonException("buildP11SupprotedCard failed", commonRV);
                }

                _P11SupportedCard = tmpSupportedCard;
            }
            catch (Exception e)
            {
                string msgStr = string.Empty;

                // Exact type comparison, so subclasses of PKCS11Exception or CommonException fall
                // to the general branch and keep commonRV as it was.
                if (e.GetType() == typeof(PKCS11Exception))
                {
                    // Translates the PKCS#11 code through PKCS11Utilities so the caller gets a
                    // common return code in both branches.
                    commonRV = PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode((e as PKCS11Exception).returnCode);
                    msgStr = "PKCS11 Exception occurred: " + e.Message;
                }
                else if (e.GetType() == typeof(CommonException))
                {
                    msgStr = "Common Exception occurred: " + e.Message;
                    commonRV = (e as CommonException).returnCode;
                }
                else
                {
                    msgStr = "Exception occurred: " + e.Message + ".";
                }

                // Guarantees that a failure never returns SC_OK. For example, a
                // NullReferenceException leaves commonRV at SC_OK, which becomes
                // SC_E_PROCESSORFAILMAPCARDTYPE; the same happens if a PKCS#11 code maps to SC_OK.
                if (commonRV == CommonReturnCode.SC_OK)
                {
                    commonRV = CommonReturnCode.SC_E_PROCESSORFAILMAPCARDTYPE;
                }

                // Logged as a warning and not rethrown; the return code is the caller's only sign
                // of failure.
                NLog.LogManager.GetCurrentClassLogger()?.Warn(msgStr);
            }

            return commonRV;
        }

        /// <summary>
        /// Nothing has to be cleaned up for this processor, always returns SC_OK
        /// </summary>
        public CommonReturnCode UninitializeProcessor()
        {
            // Nothing is finalized or released here; the wrapper, handler and supported card keep
            // their values after this call.
            return CommonReturnCode.SC_OK;
        }

        /// <summary>
        /// Return the active applet for the smart card
        /// </summary>
        /// <param name="outActiveApplet">IAppletInfo</param>
        public PKCS11ReturnCode GetActiveApplet(out IAppletInfo outActiveApplet)
        {
            PKCS11ReturnCode p11RV = PKCS11ReturnCode.CKR_OK;
            IAppletInfo activeApplet = null;

            try
            {
                outActiveApplet = null;
                // A missing or empty applet list is reported as CKR_GENERAL_ERROR before the card
                // is touched.
                if ((_SCardInfoAssoc?.SmartCardInformation?.CardFeatures?.ActiveAppletDefinition?.Applets == null) ||
                    (_SCardInfoAssoc?.SmartCardInformation?.CardFeatures?.ActiveAppletDefinition?.Applets.Count == 0))
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("GetActiveApplet has encountered no applet information for the smart card", PKCS11ReturnCode.CKR_GENERAL_ERROR);
                }

                // With exactly one applet, that applet is returned straight from the card
                // information without using the handler. This works even before
                // InitializeProcessor.
                if (_SCardInfoAssoc?.SmartCardInformation?.CardFeatures?.ActiveAppletDefinition?.Applets.Count == 1)
                {
                    activeApplet = _SCardInfoAssoc.SmartCardInformation.CardFeatures.ActiveAppletDefinition.Applets[0];
                }
                else
                {
                    // With several applets defined, the handler reports the applet last set through
                    // SetActiveApplet. This needs InitializeProcessor to have set the handler and
                    // the supported card.
                    p11RV = _P11CSPKeyContHndlr.GetActiveApplet(_P11Wrapper,_P11SupportedCard.slotDetails.tokenDetails, out activeApplet);
                }
            }
            catch (Exception e)
            {
                string msgStr = string.Empty;
                outActiveApplet = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    p11RV = (e as PKCS11Exception).returnCode;
                    msgStr = "PKCS#11 Exception occurred: " + e.Message;
                }
                else
                {
                    // Covers non-PKCS#11 exceptions, such as a NullReferenceException when the
                    // handler or supported card is not set yet, by forcing a non-OK code.
                    if (p11RV == PKCS11ReturnCode.CKR_OK)
                    {
                        p11RV = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    }

                    msgStr = "Exception occurred: " + e.Message + ".";
                }
                NLog.LogManager.GetCurrentClassLogger()?.Error(msgStr);
            }
            finally
            {
                // Runs on every path and so overrides the null set in the catch. A non-OK handler
                // result with no exception is returned together with whatever applet the handler
                // wrote, without being logged.
                outActiveApplet = activeApplet;
            }

            return p11RV;
        }

        /// <summary>
        /// Sets the active applet for the smart card
        /// </summary>
        /// <param name="applet">the applet to change the card to</param>
        public PKCS11ReturnCode SetActiveApplet(IAppletInfo applet)
        {
            PKCS11ReturnCode p11RV = PKCS11ReturnCode.CKR_OK;

            try
            {
                // Same guard as GetActiveApplet: the applet list must exist and be non-empty.
                if ((_SCardInfoAssoc?.SmartCardInformation?.CardFeatures?.ActiveAppletDefinition?.Applets == null) ||
                    (_SCardInfoAssoc?.SmartCardInformation?.CardFeatures?.ActiveAppletDefinition?.Applets?.Count == 0))
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("SetActiveApplet has encountered no applet information for the smart card", PKCS11ReturnCode.CKR_GENERAL_ERROR);
                }

                // With a single applet there is nothing to switch, so CKR_OK is returned without
                // checking which applet the caller passed.
                if (_SCardInfoAssoc?.SmartCardInformation?.CardFeatures?.ActiveAppletDefinition?.Applets.Count == 1)
                {
                    p11RV = PKCS11ReturnCode.CKR_OK;
                }
                else
                {
                    // Needs InitializeProcessor to have set the handler and the supported card.
                    // The applet chosen here is what GetActiveApplet reports later.
                    p11RV = _P11CSPKeyContHndlr.SetActiveApplet(_P11Wrapper, _P11SupportedCard.slotDetails.tokenDetails, applet);
                    if (p11RV != PKCS11ReturnCode.CKR_OK)
                    {
                        // The handler's own code is replaced by CKR_GENERAL_ERROR, because this
                        // exception carries that code into the catch.
                        throw new HSPKCS11Wrapper.PKCS11Exception("SetActiveApplet has encountered no applet information for the smart card", PKCS11ReturnCode.CKR_GENERAL_ERROR);
                    }
                }
            }
            catch (Exception e)
            {
                string msgStr = string.Empty;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    p11RV = (e as PKCS11Exception).returnCode;
                    msgStr = "PKCS#11 Exception occurred: " + e.Message;
                }
                else
                {
                    if (p11RV == PKCS11ReturnCode.CKR_OK)
                    {
                        p11RV = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    }

                    msgStr = "Exception occurred: " + e.Message + ".";
                }
                NLog.LogManager.GetCurrentClassLogger()?.Error(msgStr);
            }

            return p11RV;
        }

        /// <summary>
        /// Returns the unique ID passed in at the time of the SmartCardDLLEntry construction
        /// </summary>
        public string DLLEntryUniqueID
        {
            get
            {
                // Throws NullReferenceException if the constructor was given a null DLL entry.
                return _SCardDLLEntry.UniqueID;
            }
        }

        /// <summary>
        /// Returns the serial number of the currently connected smart card
        /// </summary>
        public PKCS11ReturnCode GetSmartCardSerialNumber(out string outCardSerialNo)
        {
            PKCS11ReturnCode p11RV = PKCS11ReturnCode.CKR_OK;
            // Captured by the local function, which writes the serial into it. It is reset to
            // empty on failure, so the caller gets an empty string, not null, along with the error
            // code.
            string tmpCardSerialNo = string.Empty;

            try
            {
                P11ActionRequestResponse options = new P11ActionRequestResponse();

                options.clear();
                options.supportedCard = _P11SupportedCard;
                // Reading the serial needs no PIN, so the action asks for neither a user nor an
                // admin login.
                options.flags = P11ActionFlags.NO_ADMIN_LOGIN | P11ActionFlags.NO_USER_LOGIN;

                // ExecuteP11Action opens or obtains the session and calls the local function with
                // it. The returned code reflects the local function's result or any failure of its
                // own.
                p11RV = PKCS11Utilities.ExecuteP11Action(options, null, EXECUTESCCmd_GetSerialNumber);
                if (p11RV != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("P11 Action for 'GetSmartCardSerialNumber' failed", p11RV);
                }
            }
            catch (Exception e)
            {
                string msgStr = string.Empty;
                tmpCardSerialNo = string.Empty;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    p11RV = (e as PKCS11Exception).returnCode;
                    msgStr = "PKCS#11 Exception occurred: " + e.Message;
                }
                else
                {
                    if (p11RV == PKCS11ReturnCode.CKR_OK)
                    {
                        p11RV = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    }

                    msgStr = "Exception occurred: " + e.Message + ".";
                }
                NLog.LogManager.GetCurrentClassLogger()?.Error(msgStr);
            }
            finally
            {
                outCardSerialNo = tmpCardSerialNo;
            }

            return p11RV;

            // Local function in the delegate shape that ExecuteP11Action expects. It writes
            // tmpCardSerialNo of the enclosing method directly through the handler's out argument.
            PKCS11ReturnCode EXECUTESCCmd_GetSerialNumber(P11ActionRequestResponse options, P11SupportedCard supportedCard, ref uint session, Object arguments)
            {
                PKCS11ReturnCode methodRV = PKCS11ReturnCode.CKR_OK;

                // Uses the supportedCard and session handed in by ExecuteP11Action, not the
                // fields.
                methodRV = _P11CSPKeyContHndlr.GetSerialNumber(supportedCard.wrapper, supportedCard.slotDetails.tokenDetails, session, out tmpCardSerialNo);
                if (methodRV != PKCS11ReturnCode.CKR_OK)
                {
                    NLog.LogManager.GetCurrentClassLogger()?.Error("P11CSPHandler.getSerialNumber failed", methodRV);
                }

                return methodRV;
            }
        }

        public PKCS11ReturnCode EnumerateAssociationLabels(out List<string> outAssociationLabels)
        {
            PKCS11ReturnCode p11RV = PKCS11ReturnCode.CKR_OK;
            // Stays null unless at least one entry is found, so a caller can get CKR_OK or
            // SC_P11_E_FILE_NOT_FOUND together with a null list instead of an empty one.
            List<string> tmpAssociationLabels = null;

            outAssociationLabels = null;

            try
            {
                P11ActionRequestResponse options = new P11ActionRequestResponse();

                options.clear();
                options.supportedCard = _P11SupportedCard;
                options.flags = P11ActionFlags.NO_ADMIN_LOGIN | P11ActionFlags.NO_USER_LOGIN;

                p11RV = PKCS11Utilities.ExecuteP11Action(options, null, EXECUTESCCmd_getAllAssociatedCardContentEntries);
                // SC_P11_E_FILE_NOT_FOUND means no labelled content. It is returned to the caller
                // as is, without logging and with a null list.
                if ((p11RV != PKCS11ReturnCode.CKR_OK) && (p11RV != PKCS11ReturnCode.SC_P11_E_FILE_NOT_FOUND))
                {
                    throw new PKCS11Exception("P11 Action for 'EnumerateAssociationLabels' failed", p11RV);
                }
            }

            catch (Exception e)
            {
                string msgStr = string.Empty;
                tmpAssociationLabels = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    p11RV = (e as PKCS11Exception).returnCode;
                    msgStr = "PKCS#11 Exception occurred: " + e.Message;
                }
                else
                {
                    if (p11RV == PKCS11ReturnCode.CKR_OK)
                    {
                        p11RV = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    }

                    msgStr = "Exception occurred: " + e.Message + ".";
                }
                NLog.LogManager.GetCurrentClassLogger()?.Error(msgStr);
            }
            finally
            {
                outAssociationLabels = tmpAssociationLabels;
            }

            return p11RV;

            PKCS11ReturnCode EXECUTESCCmd_getAllAssociatedCardContentEntries(P11ActionRequestResponse options, P11SupportedCard supportedCard, ref uint session, Object arguments)
            {
                PKCS11ReturnCode methodRV = PKCS11ReturnCode.CKR_OK;
                List<IP11CardContentEntry> cardContentEntries = null;

                // Searches only for entries flagged as having a unique ID; each match's
                // associationID becomes one label.
                methodRV = _P11CSPKeyContHndlr.GetAllAssociatedCardContentEntries(supportedCard.wrapper, supportedCard.slotDetails.tokenDetails, session, 
                    P11CONTENTSRCH.e_HasUNIQUEID, out cardContentEntries);
                // Not-found is expected when the card holds no such entries, so only other
                // failures are logged.
                if ((methodRV != PKCS11ReturnCode.CKR_OK) && (methodRV != PKCS11ReturnCode.SC_P11_E_FILE_NOT_FOUND))
                {
                    NLog.LogManager.GetCurrentClassLogger()?.Error("GetAllAssociatedCardContentEntries failed", methodRV);
                }

                if ((methodRV == PKCS11ReturnCode.CKR_OK) && (cardContentEntries != null))
                {
                    foreach (IP11CardContentEntry tmpContentEntry in cardContentEntries)
                    {
                        // The associationID bytes are decoded as ASCII. For example, bytes 0x41
                        // 0x42 give "AB"; .NET's ASCII decoder turns any byte above 0x7F into '?'.
                        string newlabel = Encoding.ASCII.GetString(tmpContentEntry.associationID);

                        // The list is created lazily, so a non-null but empty entry list leaves
                        // tmpAssociationLabels null with CKR_OK.
                        if (tmpAssociationLabels == null)
                        {
                            tmpAssociationLabels = new List<string>();
                        }

                        tmpAssociationLabels.Add(newlabel);
                    }
                }
                else if ((methodRV == PKCS11ReturnCode.CKR_OK) && (cardContentEntries == null))
                {
                    methodRV = PKCS11ReturnCode.SC_P11_E_FILE_NOT_FOUND;
                }

                return methodRV;
            }
        }

        /// <summary>
        /// Get an X509 Certificate by Associaation Label
        /// </summary>
        /// <param name="associationLabel">Association Label</param>
        /// <param name="outCertificateData">X509 Certificate Byte array to recreate X509Certificate2 object with</param>
        public PKCS11ReturnCode GetX509CertificateByAssociationLabel(string associationLabel, out byte[] outCertificateData)
        {
            PKCS11ReturnCode p11RV = PKCS11ReturnCode.CKR_OK;
            // Holds the raw certificate bytes from the card. It is cleared in both catch blocks,
            // so any failure yields null.
            byte[] tmpCertData = null;

            try
            {
                // A null, empty or whitespace-only label fails with CKR_ARGUMENTS_BAD before any
                // session is opened.
                if (string.IsNullOrWhiteSpace(associationLabel))
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("The associationLabel argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                P11ActionRequestResponse options = new P11ActionRequestResponse();

                options.clear();
                options.supportedCard = _P11SupportedCard;
                // Reading a certificate needs no login, so the public certificate objects are read
                // without a PIN.
                options.flags = P11ActionFlags.NO_ADMIN_LOGIN | P11ActionFlags.NO_USER_LOGIN;

                p11RV = PKCS11Utilities.ExecuteP11Action(options, null, EXECCmd_GetX509CertificateByAssociationLabel);
                if (p11RV != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("P11 Action for 'GetX509CertificateByAssociationLabel' failed", p11RV);
                }
            }

            catch (Exception e)
            {
                string msgStr = string.Empty;
                tmpCertData = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    p11RV = (e as PKCS11Exception).returnCode;
                    msgStr = "PKCS#11 Exception occurred: " + e.Message;
                }
                else
                {
                    if (p11RV == PKCS11ReturnCode.CKR_OK)
                    {
                        p11RV = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    }

                    msgStr = "Exception occurred: " + e.Message +".";
                }
                NLog.LogManager.GetCurrentClassLogger()?.Error(msgStr);
            }
            finally
            {
                outCertificateData = tmpCertData;
            }

            return p11RV;

            PKCS11ReturnCode EXECCmd_GetX509CertificateByAssociationLabel(P11ActionRequestResponse options, P11SupportedCard supportedCard, ref uint session, Object arguments)
            {
                PKCS11ReturnCode methodRV = PKCS11ReturnCode.CKR_OK;
                IP11CardContentEntry cardContentEntry = null;

                try
                {
                    // The label is matched as its ASCII bytes. The first entry with certificate
                    // content is taken, so if labels repeat, later matches are ignored.
                    methodRV = _P11CSPKeyContHndlr.GetFirstAssociatedCardContentEntryByAssociationID(supportedCard.wrapper, supportedCard.slotDetails.tokenDetails, session,
                         Encoding.ASCII.GetBytes(associationLabel), false, P11CONTENTSRCH.e_HasCERTIFICATE, out cardContentEntry);
                    if (methodRV != PKCS11ReturnCode.CKR_OK)
                    {
                        throw new PKCS11Exception("GetFirstAssociatedCardContentEntryByAssociationID failed", methodRV);
                    }

                    // In this overload a found entry without the certificate flag is an error
                    // (SC_P11_E_INVALID_CONTAINER_CONTENT_TYPE), not an empty success.
                    if ((cardContentEntry == null) || !cardContentEntry.contentFlags.HasFlag(P11ContentEntryFlags.e_HasCERTIFICATE))
                    {
                        throw new PKCS11Exception("Returned P11 container contains no certificate content", PKCS11ReturnCode.SC_P11_E_INVALID_CONTAINER_CONTENT_TYPE);
                    }

                    // Takes the CKA_VALUE attribute of the certificate object, which for PKCS#11
                    // X.509 certificate objects holds the encoded certificate that can be loaded
                    // into X509Certificate2.
                    methodRV = PKCS11Utilities.P11ObjectContainerGetCKA_VALUEAsByteArray(cardContentEntry.certificateObject, out tmpCertData);
                    if (methodRV != PKCS11ReturnCode.CKR_OK)
                    {
                        throw new PKCS11Exception("P11ObjectContainerGetCKA_VALUEAsByteArray failed", methodRV);
                    }
                }
                catch (Exception e)
                {
                    // An inner failure is logged here, and again by the outer catch once its code
                    // comes back through ExecuteP11Action.
                    string msgStr = string.Empty;
                    tmpCertData = null;

                    if (e.GetType() == typeof(PKCS11Exception))
                    {
                        methodRV = (e as PKCS11Exception).returnCode;
                        msgStr = "PKCS#11 Exception occurred: " + e.Message;
                    }
                    else
                    {
                        if (methodRV == PKCS11ReturnCode.CKR_OK)
                        {
                            methodRV = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                        }

                        msgStr = "Exception occurred: " + e.Message + ".";
                    }
                    NLog.LogManager.GetCurrentClassLogger()?.Error(msgStr);
                }

                return methodRV;
            }
        }

        /// <summary>
        /// Get an X509 Certificate by Associaation Label
        /// </summary>
        /// <param name="associationLabel">Association Label</param>
        /// <param name="outCertificate">Return X509Certificate2 associated with association label</param>
        public PKCS11ReturnCode GetX509CertificateByAssociationLabel(string associationLabel, out X509Certificate2 outCertificate)
        {
            PKCS11ReturnCode p11RV = PKCS11ReturnCode.CKR_OK;
            // Stays null when no certificate is found or on failure; the caller receives it
            // through the finally block.
            X509Certificate2 tmpCert = null;

            try
            {
                if (string.IsNullOrWhiteSpace(associationLabel))
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("The associationLabel argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                P11ActionRequestResponse options = new P11ActionRequestResponse();

                options.clear();
                options.supportedCard = _P11SupportedCard;
                options.flags = P11ActionFlags.NO_ADMIN_LOGIN | P11ActionFlags.NO_USER_LOGIN;

                // This local function shares its name with the one in the byte-array overload;
                // each is scoped to its own method and captures that method's tmpCert.
                p11RV = PKCS11Utilities.ExecuteP11Action(options, null, EXECCmd_GetX509CertificateByAssociationLabel);
                if (p11RV != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("P11 Action for 'GetX509CertificateByAssociationLabel' failed", p11RV);
                }
            }

            catch (Exception e)
            {
                string msgStr = string.Empty;
                tmpCert = null;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    p11RV = (e as PKCS11Exception).returnCode;
                    msgStr = "PKCS#11 Exception occurred: " + e.Message;
                }
                else
                {
                    if (p11RV == PKCS11ReturnCode.CKR_OK)
                    {
                        p11RV = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    }

                    msgStr = "Exception occurred: " + e.Message + ".";
                }
                NLog.LogManager.GetCurrentClassLogger()?.Error(msgStr);
            }
            finally
            {
                outCertificate = tmpCert;
            }

            return p11RV;

            PKCS11ReturnCode EXECCmd_GetX509CertificateByAssociationLabel(P11ActionRequestResponse options, P11SupportedCard supportedCard, ref uint session, Object arguments)
            {
                PKCS11ReturnCode methodRV = PKCS11ReturnCode.CKR_OK;
                IP11CardContentEntry cardContentEntry = null;

                try
                {
                    methodRV = _P11CSPKeyContHndlr.GetFirstAssociatedCardContentEntryByAssociationID(supportedCard.wrapper, supportedCard.slotDetails.tokenDetails, session,
                         Encoding.ASCII.GetBytes(associationLabel), false, P11CONTENTSRCH.e_HasCERTIFICATE, out cardContentEntry);
                    if (methodRV != PKCS11ReturnCode.CKR_OK)
                    {
                        throw new PKCS11Exception("GetAllAssociatedCardContentEntries failed", methodRV);
                    }

                    // Unlike the byte-array overload, a missing entry or an entry without the
                    // certificate flag is not an error: tmpCert stays null and CKR_OK is returned,
                    // so the caller must check for a null certificate.
                    if (cardContentEntry != null && cardContentEntry.contentFlags.HasFlag(P11ContentEntryFlags.e_HasCERTIFICATE))
                    {
                        // Builds the X509Certificate2 straight from the card object. A conversion
                        // failure clears tmpCert in the catch below.
                        methodRV = PKCS11Utilities.P11ObjectContainerToX509Certificate2(cardContentEntry.certificateObject, out tmpCert);
                        if (methodRV != PKCS11ReturnCode.CKR_OK)
                        {
                            throw new PKCS11Exception("P11ObjectContainerToX509Certificate2 failed", methodRV);
                        }
                    }
                }
                catch (Exception e)
                {
                    string msgStr = string.Empty;
                    tmpCert = null;

                    if (e.GetType() == typeof(PKCS11Exception))
                    {
                        methodRV = (e as PKCS11Exception).returnCode;
                        msgStr = "PKCS#11 Exception occurred: " + e.Message;
                    }
                    else
                    {
                        if (methodRV == PKCS11ReturnCode.CKR_OK)
                        {
                            methodRV = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                        }

                        msgStr = "Exception occurred: " + e.Message + ".";
                    }
                    NLog.LogManager.GetCurrentClassLogger()?.Error(msgStr);
                }

                return methodRV;
            }
        }

        /// <summary>
        /// Create a Key Pair and the CSR
        /// </summary>
        /// <param name="associationLabel">the association label to use as the record identifier</param>
        /// <param name="userPin">the user pin for the client to authenticate with the card with to perform the write operation</param> 
        /// <param name="keyPairType">type of key pair to use</param>
        /// <param name="keySize">the key size to use for the key pair</param>
        /// <param name="CDN">the common name for the CSR</param>
        /// <param name="outCSR">output of the CSR</param>
        public PKCS11ReturnCode CreateKeyPairAndCSR(string associationLabel, string userPin, P11KeyPairType keyPairType, uint keySize, string CDN, out string outCSR)
        {
            PKCS11ReturnCode p11RV = PKCS11ReturnCode.CKR_OK;
            // Receives the CSR text from the handler. It is reset to an empty string on failure,
            // never null.
            string tmpCSR = string.Empty;

            try
            {
                // All five inputs are checked before the card is touched. Each failed check
                // becomes CKR_ARGUMENTS_BAD through the catch.
                if (string.IsNullOrWhiteSpace(associationLabel))
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("The associationLabel argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (string.IsNullOrWhiteSpace(userPin))
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("The userPin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (keyPairType == P11KeyPairType.NONE)
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("The keyPairType argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                // Accepts only multiples of 1024. For example, 2048 passes (remainder 0) and 1536
                // fails (remainder 512); 0 also passes because 0 % 1024 is 0.
                if ((keySize % 1024) != 0)
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("The KeySize argument is invalid. Must be divisible by 1024", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (string.IsNullOrWhiteSpace(CDN))
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("The CDN argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                P11ActionRequestResponse options = new P11ActionRequestResponse();

                options.clear();
                options.supportedCard = _P11SupportedCard;
                // Key generation writes to the token, so it needs a read-write session and a user
                // login with the given PIN as CKU_USER.
                options.flags = P11ActionFlags.NO_ADMIN_LOGIN | P11ActionFlags.NEEDS_USER_LOGIN | P11ActionFlags.USES_RW_SESSION;
                options.pin = userPin;
                options.pinType = CK_USER_TYPE.CKU_USER;

                p11RV = PKCS11Utilities.ExecuteP11Action(options, null, EXECCmd_createAssociatedKeyPairAndCSR);
                if (p11RV != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("P11 Action for 'CreateKeyPairAndCSR' failed", p11RV);
                }
            }

            catch (Exception e)
            {
                string msgStr = string.Empty;
                tmpCSR = string.Empty;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    p11RV = (e as PKCS11Exception).returnCode;
                    msgStr = "PKCS#11 Exception occurred: " + e.Message;
                }
                else
                {
                    if (p11RV == PKCS11ReturnCode.CKR_OK)
                    {
                        p11RV = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    }

                    msgStr = "Exception occurred: " + e.Message + ".";
                }
                NLog.LogManager.GetCurrentClassLogger()?.Error(msgStr);
            }
            finally
            {
                outCSR = tmpCSR;
            }

            return p11RV;

            PKCS11ReturnCode EXECCmd_createAssociatedKeyPairAndCSR(P11ActionRequestResponse options, P11SupportedCard supportedCard, ref uint session, Object arguments)
            {
                PKCS11ReturnCode methodRV = PKCS11ReturnCode.CKR_OK;
                // keySize is cast straight to P11KeyPairSize; C# enum casts do not check that the
                // value is a defined member. The key type and the generation mechanism are always
                // RSA, whatever keyPairType says.
                P11ContentEntryKeyDetails keyDetails = new P11ContentEntryKeyDetails()
                {
                    keyPairSize = (P11KeyPairSize)keySize,
                    keyPairType = keyPairType,
                    P11KeyType = CK_KEY_TYPE.CKK_RSA,
                    KeyPairGenerationMechanism = new CK_MECHANISM()
                    {
                        mechanism = CK_MECHANISM_TYPE.CKM_RSA_PKCS_KEY_PAIR_GEN,
                        pParameter = IntPtr.Zero,
                        ulParameterLen = 0
                    }
                };
                // The CSR is always signed with CKM_SHA1_RSA_PKCS, and the matching signature OID
                // is taken from PKCS11Crypt, so the mechanism and the OID must be changed
                // together.
                P11CSRDetails p11CSRDetails = new P11CSRDetails()
                {
                    signingMechanism = new CK_MECHANISM()
                    {
                        mechanism = CK_MECHANISM_TYPE.CKM_SHA1_RSA_PKCS,
                        pParameter = IntPtr.Zero,
                        ulParameterLen = 0
                    },
                    signatureAlgorithmOID = PKCS11Crypt.szOID_OIWSEC_sha1RSASign
                };

                // The session is passed by ref so the handler can replace it during generation.
                // The CSR lands in tmpCSR for the outer finally to copy.
                methodRV = _P11CSPKeyContHndlr.CreateAssociatedKeyPairAndCSR(supportedCard.wrapper, supportedCard.slotDetails.tokenDetails, ref session,
                    associationLabel, keyDetails, CDN, p11CSRDetails, out tmpCSR);
                if (methodRV != PKCS11ReturnCode.CKR_OK)
                {
                    NLog.LogManager.GetCurrentClassLogger()?.Error("P11CSPHandler.createAssociatedKeyPairAndCSR failed", methodRV);
                }

                return methodRV;
            }
        }

        public PKCS11ReturnCode DeleteAllAssociatedCardContentEntries(string userPin)
        {
            PKCS11ReturnCode p11RV = PKCS11ReturnCode.CKR_OK;

            try
            {
                // Only the PIN is needed, because this removes every associated entry rather than
                // a labelled one.
                if (string.IsNullOrWhiteSpace(userPin))
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("The userPin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                P11ActionRequestResponse options = new P11ActionRequestResponse();

                options.clear();
                options.supportedCard = _P11SupportedCard;
                // Deleting needs a read-write session with a user login.
                options.flags = P11ActionFlags.NO_ADMIN_LOGIN | P11ActionFlags.NEEDS_USER_LOGIN | P11ActionFlags.USES_RW_SESSION;
                options.pin = userPin;
                options.pinType = CK_USER_TYPE.CKU_USER;

                p11RV = PKCS11Utilities.ExecuteP11Action(options, null, EXECCmd_deleteAllAssociatedCardContentEntries);
                // SC_P11_E_FILE_NOT_FOUND, meaning nothing to delete, is returned unchanged and is
                // not logged as a failure.
                if ((p11RV != PKCS11ReturnCode.CKR_OK) && (p11RV != PKCS11ReturnCode.SC_P11_E_FILE_NOT_FOUND))
                {
                    throw new PKCS11Exception("P11 Action for 'deleteAllAssociatedCardContentEntries' failed", p11RV);
                }
            }

            catch (Exception e)
            {
                string msgStr = string.Empty;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    p11RV = (e as PKCS11Exception).returnCode;
                    msgStr = "PKCS#11 Exception occurred: " + e.Message;
                }
                else
                {
                    if (p11RV == PKCS11ReturnCode.CKR_OK)
                    {
                        p11RV = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    }

                    msgStr = "Exception occurred: " + e.Message + ".";
                }
                NLog.LogManager.GetCurrentClassLogger()?.Error(msgStr);
            }

            return p11RV;

            PKCS11ReturnCode EXECCmd_deleteAllAssociatedCardContentEntries(P11ActionRequestResponse options, P11SupportedCard supportedCard, ref uint session, Object arguments)
            {
                PKCS11ReturnCode methodRV = PKCS11ReturnCode.CKR_OK;

                // Deletes everything the handler considers associated content on the token in this
                // one session.
                methodRV = _P11CSPKeyContHndlr.DeleteAllAssociatedCardContentEntries(supportedCard.wrapper, supportedCard.slotDetails.tokenDetails, session);
                if ((methodRV != PKCS11ReturnCode.CKR_OK) && (methodRV != PKCS11ReturnCode.SC_P11_E_FILE_NOT_FOUND))
                {
                    NLog.LogManager.GetCurrentClassLogger()?.Error("P11CSPHandler.deleteAllAssociatedCardContentEntries failed", methodRV);
                }

                return methodRV;
            }
        }

        public PKCS11ReturnCode DeleteAssociatedCardContentEntry(string associationLabel, string userPin)
        {
            PKCS11ReturnCode p11RV = PKCS11ReturnCode.CKR_OK;

            try
            {
                // Both the label and the PIN must be non-blank; the label picks the entry and the
                // PIN opens the read-write user session.
                if (string.IsNullOrWhiteSpace(associationLabel))
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("The associationLabel argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (string.IsNullOrWhiteSpace(userPin))
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("The userPin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                P11ActionRequestResponse options = new P11ActionRequestResponse();

                options.clear();
                options.supportedCard = _P11SupportedCard;
                options.flags = P11ActionFlags.NO_ADMIN_LOGIN | P11ActionFlags.NEEDS_USER_LOGIN | P11ActionFlags.USES_RW_SESSION;
                options.pin = userPin;
                options.pinType = CK_USER_TYPE.CKU_USER;
                
                p11RV = PKCS11Utilities.ExecuteP11Action(options, null, EXECCmd_DeleteAssociatedCardContentEntry);
                // As with deleting everything, a missing entry comes back as
                // SC_P11_E_FILE_NOT_FOUND without being logged here.
                if ((p11RV != PKCS11ReturnCode.CKR_OK) && (p11RV != PKCS11ReturnCode.SC_P11_E_FILE_NOT_FOUND))
                {
                    throw new PKCS11Exception("P11 Action for 'deleteAllAssociatedCardContentEntries' failed", p11RV);
                }
            }

            catch (Exception e)
            {
                string msgStr = string.Empty;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    p11RV = (e as PKCS11Exception).returnCode;
                    msgStr = "PKCS#11 Exception occurred: " + e.Message;
                }
                else
                {
                    if (p11RV == PKCS11ReturnCode.CKR_OK)
                    {
                        p11RV = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    }

                    msgStr = "Exception occurred: " + e.Message + ".";
                }
                NLog.LogManager.GetCurrentClassLogger()?.Error(msgStr);
            }

            return p11RV;

            PKCS11ReturnCode EXECCmd_DeleteAssociatedCardContentEntry(P11ActionRequestResponse options, P11SupportedCard supportedCard, ref uint session, Object arguments)
            {
                PKCS11ReturnCode methodRV = PKCS11ReturnCode.CKR_OK;

                // The label is matched as its ASCII bytes, the same encoding the lookup and
                // enumeration methods use, so labels round-trip only if they are ASCII.
                methodRV = _P11CSPKeyContHndlr.DeleteAssociatedCardContentByAssociationID(supportedCard.wrapper, supportedCard.slotDetails.tokenDetails, session, Encoding.ASCII.GetBytes(associationLabel), false);
                if ((methodRV != PKCS11ReturnCode.CKR_OK) && (methodRV != PKCS11ReturnCode.SC_P11_E_FILE_NOT_FOUND))
                {
                    NLog.LogManager.GetCurrentClassLogger()?.Error("P11CSPHandler.deleteAllAssociatedCardContentEntries failed", methodRV);
                }

                return methodRV;
            }
        }

        /// <summary>
        /// Imports a certificate into the specified Associated Label
        /// </summary>
        /// <param name="associationLabel">the association label to use as the record identifier be the byte array provided</param>
        /// <param name="userPin">the user pin for the client to authenticate with the card with to perform the write operation</param>
        /// <param name="certData">the Base64 encoded certificate data as ASCII bytes</param>
        public PKCS11ReturnCode ImportCertificate(string associationLabel, string userPin, byte[] certData)
        {
            PKCS11ReturnCode p11RV = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (string.IsNullOrWhiteSpace(associationLabel))
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("The associationLabel argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (string.IsNullOrWhiteSpace(userPin))
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("The userPin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                // Only null is rejected; an empty array passes this check and reaches the Base64
                // decode.
                if (certData == null)
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("The certData argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                P11ActionRequestResponse options = new P11ActionRequestResponse();

                options.clear();
                options.supportedCard = _P11SupportedCard;
                // Importing writes to the token, so it needs a read-write session and a user
                // login.
                options.flags = P11ActionFlags.NO_ADMIN_LOGIN | P11ActionFlags.NEEDS_USER_LOGIN | P11ActionFlags.USES_RW_SESSION;
                options.pin = userPin;
                options.pinType = CK_USER_TYPE.CKU_USER;

                p11RV = PKCS11Utilities.ExecuteP11Action(options, null, EXECCmd_ImportCertificate);
                if (p11RV != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("P11 Action for 'ImportCertificate' failed", p11RV);
                }
            }

            catch (Exception e)
            {
                string msgStr = string.Empty;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    p11RV = (e as PKCS11Exception).returnCode;
                    msgStr = "PKCS#11 Exception occurred: " + e.Message;
                }
                else
                {
                    if (p11RV == PKCS11ReturnCode.CKR_OK)
                    {
                        p11RV = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    }

                    msgStr = "Exception occurred: " + e.Message + ".";
                }
                NLog.LogManager.GetCurrentClassLogger()?.Error(msgStr);
            }

            return p11RV;

            PKCS11ReturnCode EXECCmd_ImportCertificate(P11ActionRequestResponse options, P11SupportedCard supportedCard, ref uint session, Object arguments)
            {
                PKCS11ReturnCode methodRV = PKCS11ReturnCode.CKR_OK;

                // Expects the certificate as Base64 text in ASCII bytes and decodes it in place,
                // replacing the captured certData. For example, the ASCII bytes of "QUJD" become
                // 0x41 0x42 0x43. Characters outside Base64 make Convert.FromBase64CharArray throw
                // FormatException, which this local function does not catch; if it reaches the
                // outer catch it becomes CKR_GENERAL_ERROR.
                certData = Convert.FromBase64CharArray(Encoding.ASCII.GetChars(certData), 0, certData.Length);
                // The label is passed as a string here, unlike the lookup and delete paths, which
                // pass ASCII bytes.
                methodRV = _P11CSPKeyContHndlr.ImportCertificateAndAssociateWithContentEntry(supportedCard.wrapper, supportedCard.slotDetails.tokenDetails, session,
                    associationLabel, certData);
                if (methodRV != PKCS11ReturnCode.CKR_OK)
                {
                    NLog.LogManager.GetCurrentClassLogger()?.Error("P11CSPHandler.importCertificateAndAssociateWithContentEntry failed", methodRV);
                }

                return methodRV;
            }
        }

        /// <summary>
        /// Changes the Smart Card User Pin
        /// </summary>
        /// <param name="currentUserPin">The current User pin</param>
        /// <param name="newUserPin">The new User pin</param>
        public PKCS11ReturnCode ChangeSmartCardUserPin(string currentUserPin, string newUserPin)
        {
            PKCS11ReturnCode p11RV = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (string.IsNullOrWhiteSpace(currentUserPin))
                {
                    throw new PKCS11Exception("The currentUserPin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (string.IsNullOrWhiteSpace(newUserPin))
                {
                    throw new PKCS11Exception("The newUserPin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                P11ActionRequestResponse options = new P11ActionRequestResponse();

                options.clear();
                options.supportedCard = _P11SupportedCard;
                // The session is opened with a user login using the current PIN, and the handler
                // then receives both the current and the new PIN.
                options.flags = P11ActionFlags.NO_ADMIN_LOGIN | P11ActionFlags.NEEDS_USER_LOGIN | P11ActionFlags.USES_RW_SESSION;
                options.pin = currentUserPin;
                options.pinType = CK_USER_TYPE.CKU_USER;

                /*
                 * Changes the user pin from currentUserPin to newUserPin*/
                p11RV = PKCS11Utilities.ExecuteP11Action(options, null, EXECCmd_ChangeSmartCardUserPin);
                if (p11RV != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("P11 Action for 'ChangeSmartCardUserPin' failed", p11RV);
                }
            }

            catch (Exception e)
            {
                string msgStr = string.Empty;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    p11RV = (e as PKCS11Exception).returnCode;
                    msgStr = "PKCS#11 Exception occurred: " + e.Message;
                }
                else
                {
                    if (p11RV == PKCS11ReturnCode.CKR_OK)
                    {
                        p11RV = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    }

                    msgStr = "Exception occurred: " + e.Message + ".";
                }
                NLog.LogManager.GetCurrentClassLogger()?.Error(msgStr);
            }

            return p11RV;

            PKCS11ReturnCode EXECCmd_ChangeSmartCardUserPin(P11ActionRequestResponse options, P11SupportedCard supportedCard, ref uint session, Object arguments)
            {
                PKCS11ReturnCode methodRV = PKCS11ReturnCode.CKR_OK;

                // Reads the wrapper and token details from the _P11SupportedCard field rather than
                // the supportedCard parameter; the same field was placed into options above.
                methodRV = _P11CSPKeyContHndlr.ChangeUserPin(_P11SupportedCard.wrapper, _P11SupportedCard.slotDetails.tokenDetails, session,
                    currentUserPin, newUserPin);
                if (methodRV != PKCS11ReturnCode.CKR_OK)
                {
                    NLog.LogManager.GetCurrentClassLogger()?.Error("P11CSPHandler.ChangeUserPin failed", methodRV);
                }

                return methodRV;
            }
        }

        /// <summary>
        /// Changes the Smart Card Admin User Pin
        /// </summary>
        /// <param name="currentAdminPin">The current Admin User pin</param>
        /// <param name="newAdminPin">The new Admin User pin</param>
        public PKCS11ReturnCode ChangeSmartCardAdminPin(string currentAdminPin, string newAdminPin)
        {
            PKCS11ReturnCode p11RV = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (string.IsNullOrWhiteSpace(currentAdminPin))
                {
                    throw new PKCS11Exception("The currentAdminPin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (string.IsNullOrWhiteSpace(newAdminPin))
                {
                    throw new PKCS11Exception("The newAdminPin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                P11ActionRequestResponse options = new P11ActionRequestResponse();

                options.clear();
                options.supportedCard = _P11SupportedCard;
                // No login is requested for this action; both admin PINs go to the handler, which
                // performs the change itself.
                options.flags = P11ActionFlags.NO_ADMIN_LOGIN | P11ActionFlags.NO_USER_LOGIN;
                options.pin = currentAdminPin;

                /*
                 * Changes the admin pin from currentAdminPin to newAdminPin*/
                p11RV = PKCS11Utilities.ExecuteP11Action(options, null, EXECCmd_ChangeSmartCardAdminPin);
                if (p11RV != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("P11 Action for 'ChangeSmartCardAdminPin' failed", p11RV);
                }
            }

            catch (Exception e)
            {
                string msgStr = string.Empty;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    p11RV = (e as PKCS11Exception).returnCode;
                    msgStr = "PKCS#11 Exception occurred: " + e.Message;
                }
                else
                {
                    if (p11RV == PKCS11ReturnCode.CKR_OK)
                    {
                        p11RV = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    }

                    msgStr = "Exception occurred: " + e.Message + ".";
                }
                NLog.LogManager.GetCurrentClassLogger()?.Error(msgStr);
            }

            return p11RV;

            PKCS11ReturnCode EXECCmd_ChangeSmartCardAdminPin(P11ActionRequestResponse options, P11SupportedCard supportedCard, ref uint session, Object arguments)
            {
                PKCS11ReturnCode methodRV = PKCS11ReturnCode.CKR_OK;

                methodRV = _P11CSPKeyContHndlr.ChangeAdminPin(_P11SupportedCard.wrapper, _P11SupportedCard.slotDetails.tokenDetails, session,
                    currentAdminPin, newAdminPin);
                if (methodRV != PKCS11ReturnCode.CKR_OK)
                {
                    NLog.LogManager.GetCurrentClassLogger()?.Error("P11CSPHandler.ChangeAdminPin failed", methodRV);
                }

                return methodRV;
            }
        }

        /// <summary>
        /// Unblock and the reset the Smart Card User Pin 
        /// </summary>
        /// <param name="adminPin">the admin pin for the client to authenticate with the card with</param>
        /// <param name="unblockPin">the new user pin for the card post card unblocking</param>
        public PKCS11ReturnCode UnblockSmartCardPin(string adminPin, string unblockPin)
        {
            PKCS11ReturnCode p11RV = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (string.IsNullOrWhiteSpace(adminPin))
                {
                    throw new PKCS11Exception("The adminPin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (string.IsNullOrWhiteSpace(unblockPin))
                {
                    throw new PKCS11Exception("The unblockPin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                P11ActionRequestResponse options = new P11ActionRequestResponse();

                options.clear();
                options.supportedCard = _P11SupportedCard;
                // No login is requested; the admin PIN and the new user PIN go straight to the
                // handler.
                options.flags = P11ActionFlags.NO_ADMIN_LOGIN | P11ActionFlags.NO_USER_LOGIN;

                p11RV = PKCS11Utilities.ExecuteP11Action(options, null, EXECCmd_UnblockSmartCardPin);
                if (p11RV != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("P11 Action for 'UnblockSmartCardPin' failed", p11RV);
                }
            }
            catch (Exception e)
            {
                string msgStr = string.Empty;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    p11RV = (e as PKCS11Exception).returnCode;
                    msgStr = "PKCS#11 Exception occurred: " + e.Message;
                }
                else
                {
                    if (p11RV == PKCS11ReturnCode.CKR_OK)
                    {
                        p11RV = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    }

                    msgStr = "Exception occurred: " + e.Message + ".";
                }
                NLog.LogManager.GetCurrentClassLogger()?.Error(msgStr);
            }

            return p11RV;

            PKCS11ReturnCode EXECCmd_UnblockSmartCardPin(P11ActionRequestResponse options, P11SupportedCard supportedCard, ref uint session, Object arguments)
            {
                PKCS11ReturnCode methodRV = PKCS11ReturnCode.CKR_OK;
                // Keeps the session-refresh result apart from the unblock result so the two can be
                // combined at the end.
                PKCS11ReturnCode utilRV = PKCS11ReturnCode.CKR_OK;

                methodRV = _P11CSPKeyContHndlr.UnblockUserPin(_P11SupportedCard.wrapper, _P11SupportedCard.slotDetails.tokenDetails, session, adminPin, unblockPin);
                if (methodRV != PKCS11ReturnCode.CKR_OK)
                {
                    NLog.LogManager.GetCurrentClassLogger()?.Error("P11CSPHandler.UnblockUserPin failed", methodRV);
                }

                // Runs even when the unblock failed, so the session is refreshed after every
                // unblock attempt.
                utilRV = _P11CSPKeyContHndlr.UpdateCryptokiSession(_P11SupportedCard.wrapper, _P11SupportedCard.slotDetails.tokenDetails, ref session);
                if (utilRV != PKCS11ReturnCode.CKR_OK)
                {
                    NLog.LogManager.GetCurrentClassLogger()?.Error("P11CSPHandler.UpdateCryptokiSession failed", utilRV);
                }

                // The unblock result takes precedence. For example, an unblock failure with a
                // successful refresh returns the unblock code, while a successful unblock with a
                // failed refresh returns the refresh code.
                if (methodRV == PKCS11ReturnCode.CKR_OK)
                {
                    methodRV = utilRV;
                }

                return methodRV;
            }
        }

        /// <summary>
        /// Verify the Pin based on the provided pin type
        /// 
        /// </summary>
        /// <param name="userType">pin type, user or admin</param>
        /// <param name="pinNumber">user or admin pin</param>
        /// <param name="retries">receives the retries value reported by the card handler, -1 if none was reported</param>
        public PKCS11ReturnCode VerifySmartCardPin(CK_USER_TYPE userType, string pinNumber, ref int retries)
        {
            PKCS11ReturnCode p11RV = PKCS11ReturnCode.CKR_OK;
            // Starts at -1 so a caller can tell when the handler reported no retry count.
            int tmpRetries = -1;

            try
            {
                if (string.IsNullOrWhiteSpace(pinNumber))
                {
                    throw new PKCS11Exception("The pinNumber argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                P11ActionRequestResponse options = new P11ActionRequestResponse();

                options.clear();
                options.supportedCard = _P11SupportedCard;
                // No login is requested, because the verification itself is the PIN check, and a
                // login with a wrong PIN would fail before the handler ran.
                options.flags = P11ActionFlags.NO_ADMIN_LOGIN | P11ActionFlags.NO_USER_LOGIN;

                p11RV = PKCS11Utilities.ExecuteP11Action(options, null, EXECCmd_VerifyPin);
                if (p11RV != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("P11 Action for 'VerifyPin' failed", p11RV);
                }
            }

            catch (Exception e)
            {
                string msgStr = string.Empty;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    p11RV = (e as PKCS11Exception).returnCode;
                    msgStr = "PKCS#11 Exception occurred: " + e.Message;
                }
                else
                {
                    if (p11RV == PKCS11ReturnCode.CKR_OK)
                    {
                        p11RV = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    }

                    msgStr = "Exception occurred: " + e.Message + ".";
                }
                NLog.LogManager.GetCurrentClassLogger()?.Error(msgStr);
            }
            finally
            {
                // Always written, even on failure or argument errors, so the value the caller
                // passed in is replaced (with -1 if nothing was reported).
                retries = tmpRetries;
            }

            return p11RV;

            PKCS11ReturnCode EXECCmd_VerifyPin(P11ActionRequestResponse options, P11SupportedCard supportedCard, ref uint session, Object arguments)
            {
                PKCS11ReturnCode methodRV = PKCS11ReturnCode.CKR_OK;

                // userType picks user or admin verification; the session is passed by ref so the
                // handler may replace it.
                methodRV = _P11CSPKeyContHndlr.VerifyPin(_P11SupportedCard.wrapper, _P11SupportedCard.slotDetails.tokenDetails, ref session,
                    userType, pinNumber, ref tmpRetries);
                if (methodRV != PKCS11ReturnCode.CKR_OK)
                {
                    NLog.LogManager.GetCurrentClassLogger()?.Error("P11CSPHandler.VerifyPin failed", methodRV);
                }

                return methodRV;
            }
        }


        /// <summary>
        /// Verify and lock the smart card with the user pin
        /// </summary> 
        /// <param name="pinNumber">user pin</param>
        public PKCS11ReturnCode LockSmartCardUserPin(string pinNumber)
        {
            // A successful lock surfaces as CKR_PIN_LOCKED from the local function, which is not
            // CKR_OK, so this method logs it as an error and returns CKR_PIN_LOCKED to the caller.
            PKCS11ReturnCode p11RV = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (string.IsNullOrWhiteSpace(pinNumber))
                {
                    throw new PKCS11Exception("The pinNumber argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                P11ActionRequestResponse options = new P11ActionRequestResponse();

                options.clear();
                options.supportedCard = _P11SupportedCard;
                options.flags = P11ActionFlags.NO_ADMIN_LOGIN | P11ActionFlags.NO_USER_LOGIN;

                p11RV = PKCS11Utilities.ExecuteP11Action(options, null, EXECCmd_LockSmartCardUserPin);
                if (p11RV != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("P11 Action for 'LockSmartCardUserPin' failed", p11RV);
                }
            }

            catch (Exception e)
            {
                string msgStr = string.Empty;

                if (e.GetType() == typeof(PKCS11Exception))
                {
                    p11RV = (e as PKCS11Exception).returnCode;
                    msgStr = "PKCS#11 Exception occurred: " + e.Message;
                }
                else
                {
                    if (p11RV == PKCS11ReturnCode.CKR_OK)
                    {
                        p11RV = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    }

                    msgStr = "Exception occurred: " + e.Message + ".";
                }
                NLog.LogManager.GetCurrentClassLogger()?.Error(msgStr);
            }

            return p11RV;

            PKCS11ReturnCode EXECCmd_LockSmartCardUserPin(P11ActionRequestResponse options, P11SupportedCard supportedCard, ref uint session, Object arguments)
            {
                PKCS11ReturnCode methodRV = PKCS11ReturnCode.CKR_OK;
                // The retry count reported on each attempt is discarded; only the return code
                // controls the loop.
                int localRetries = -1;
                /*
                 * Try the given pin up to 5 times so the card blocks the user pin.
                 * Stop as soon as the card reports the pin as locked.
                 * A pin that verifies successfully cannot be used to lock the card.
                 */
                for (int i = 0; i < 5; i++)
                {
                    methodRV = _P11CSPKeyContHndlr.VerifyPin(_P11SupportedCard.wrapper, _P11SupportedCard.slotDetails.tokenDetails, ref session,
                    CK_USER_TYPE.CKU_USER, pinNumber, ref localRetries);
                    if (methodRV == PKCS11ReturnCode.CKR_PIN_LOCKED)
                    {
                        break;
                    }

                    // Any other failure, such as a wrong-PIN code, moves on to the next attempt.
                    // If five attempts fail without a lock, the fifth attempt's code is returned.
                    if (methodRV != PKCS11ReturnCode.CKR_OK)
                        continue;
                    // A PIN that verifies is reported as CKR_PIN_INVALID at once, and no further
                    // attempts are made.
                    methodRV = PKCS11ReturnCode.CKR_PIN_INVALID;
                    NLog.LogManager.GetCurrentClassLogger()?.Error("P11CSPHandler.VerifyPin the lock pin is invalid", PKCS11ReturnCode.CKR_OK);
                    return methodRV;
                }


                return methodRV;
            }
        }

        /// <summary>
        /// Build the P11SupportedCard object that will be used to describe the identified supported smart card 
        /// </summary>
        /// <param name="readerName">name of the card reader holding the card</param>
        /// <param name="wrapper">PKCS11 wrapper instance</param>
        /// <param name="cardReaderAttribs">SCard reader attributes associated with the supportedCard</param>
        /// <param name="cardInfo">Smart card info to be used to attempt to complete the card identification process</param>
        /// <param name="dllEntry">The Smart card DLL entry information used to process the card</param>
        /// <param name="outSupportedCard">If successful, the P11SupportedCard otherwise return null on failure</param>
        protected CommonReturnCode BuildP11SupportedCard(string readerName, PKCS11Wrapper wrapper, SCardReaderAttribs cardReaderAttribs, SCardInfo cardInfo, SmartCardDLLEntry dllEntry, out P11SupportedCard outSupportedCard)
        {
            PKCS11ReturnCode p11RV = PKCS11ReturnCode.CKR_OK;
            CommonReturnCode commonRV = CommonReturnCode.SC_OK;
            SmartCardConfigContainer configContainer = null;
            P11SupportedCard supportedCard = null;

            try
            {
                if (string.IsNullOrWhiteSpace(readerName))
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("Reader Name argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (wrapper == null)
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("PKCS#11 Wrapper argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                // Cryptoki must already be initialized, which is why InitializeProcessor runs
                // C_Initialize before calling this.
                if (!wrapper.isInitialized)
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("PKCS#11 Wrapper Cryptoki envrionment is not initialized", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (cardReaderAttribs == null)
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("Smart Card Reader Attributes argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                // Each null or blank input becomes a PKCS11Exception with CKR_ARGUMENTS_BAD, which
                // the catch turns into SC_E_PROCESSORFAILMAPCARDTYPE.
                if (cardInfo == null)
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("Smart Card Information argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (dllEntry == null)
                {
                    throw new HSPKCS11Wrapper.PKCS11Exception("Smart Card DLL Entry argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                /*Contain the smart card information in a SmartCardConfigContainer object to pass to the slot lookup that builds the supported card object*/
                configContainer = new SmartCardConfigContainer()
                {
                    smartCardInfo = cardInfo,
                    activeSmartCardProcessor = dllEntry,
                    tag = cardReaderAttribs
                };

                // The slot is found by matching the reader name; the lookup takes the config
                // container but does not read it.
                p11RV = PKCS11Utilities.GetP11SlotDetailsForTokenByCardReaderName(readerName, wrapper, configContainer, out supportedCard);
                // A slot lookup failure is treated like any other PKCS#11 failure below, so the
                // caller sees the common mapping failure code and not the PKCS#11 code.
                if (p11RV != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("GetP11SlotDetailsForTokenByCardReaderName failed", p11RV);
                }
            }
            catch (Exception e)
            {
                string msgStr = string.Empty;

                supportedCard = null;

                if (e.GetType() == typeof(SCardException))
                {
                    commonRV = (e as CommonException).returnCode;
                    msgStr = "Common Exception occurred: " + e.Message;
                }
                else if (e.GetType() == typeof(HSPKCS11Wrapper.PKCS11Exception))
                {
                    // Every PKCS11Exception, including the argument checks above, becomes
                    // SC_E_PROCESSORFAILMAPCARDTYPE; the specific PKCS#11 code appears only in the
                    // logged message.
                    commonRV = CommonReturnCode.SC_E_PROCESSORFAILMAPCARDTYPE;
                    msgStr = "PKCS#11 Exception occurred: " + e.Message;
                }
                else
                {
                    // commonRV is still SC_OK for unexpected exceptions, so they are mapped to the
                    // same failure code.
                    if (commonRV == CommonReturnCode.SC_OK)
                    {
                        commonRV = CommonReturnCode.SC_E_PROCESSORFAILMAPCARDTYPE;
                    }

                    msgStr = "Exception occurred: " + e.Message + ".";
                }
                // Logged as a warning; InitializeProcessor then wraps the returned code in its own
                // CommonException and logs again.
                NLog.LogManager.GetCurrentClassLogger()?.Warn(msgStr);
            }
            finally
            {
                // outSupportedCard is null after any failure because the catch clears
                // supportedCard before this runs.
                outSupportedCard = supportedCard;
            }

            return commonRV;
        }
    }
}
