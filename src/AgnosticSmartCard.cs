/*
 * Connects one smart card in a reader to one of three processor back ends: a middleware processor,
 * a PKCS#11 CSP wrapper or a CIV API processor, whichever the card registry prefers for that card.
 * The constructors find the card's registry association and preferred DLL entry, and they require
 * that entry to hold a cached plugin in its Tag. Initialize then gets or builds the processor in
 * _processor and sets _isValid, which most operations check first. Each On... override branches on
 * _SCardDLLEntry.ProviderType, calls the matching processor interface and turns a failing native
 * code into an exception; most overrides then pass that exception through ExceptionHandler, so
 * callers receive a CommonReturnCode. Update holds _opGuard while it releases the processor, looks
 * the registry entries up again, power-cycles the card and rebuilds the processor before it
 * reapplies the active applet.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using HSWinSCard;
using HSSmartCardProcessor;
using SCardMWInterface;
using HSSmartCardRegistryXML;
using HSPKCS11Wrapper;
using HSPIVAPIWrapper;
using HSPKCS11Utils;
using HSPIVCIVUtils;
using SmartCardPlatformConfig;
using HSUtils;
using NLog;
using SCardCategories;
using SmartCardInfo;

namespace SelleMex
{
    /// <summary>
    /// Guarded operations return NOT_INITIALIZED whenever _isValid is false, and Initialize sets it
    /// false when it fails. A card object is therefore usable only after construction succeeds and
    /// Initialize returns OK. The provider type in _SCardDLLEntry and the runtime type of
    /// _processor have to agree, because every dispatching method casts _processor with 'as' to the
    /// interface for that provider.
    /// </summary>
    public class AgnosticSmartCard : SmartCard
    {
        /// <summary>
        /// Only Update takes this lock. Two Update calls on the same card therefore cannot
        /// interleave their release, power-cycle and rebuild steps, but the other operations run
        /// without it and can overlap an Update.
        /// </summary>
        private object _opGuard = new object();

        /// <summary>
        /// Card identity taken from the reader attributes. It is the key for the registry lookups,
        /// and Update writes into it the detected ATR mode or the PKCS#11 active applet.
        /// </summary>
        private ISCardInfo _SCardInfo = null;
        /// <summary>
        /// Registry entry matched to _SCardInfo. It supplies the preferred DLL entry and is passed
        /// to the PKCS#11 wrapper when one is built.
        /// </summary>
        private SmartCardInfoAssociation _SCardInfoAssoc = null;
        /// <summary>
        /// Preferred DLL entry for this card. Its ProviderType selects the branch in every
        /// dispatching method, and its Tag holds the cached ISCardProcessorPlugin from which
        /// middleware and CIV processors are obtained.
        /// </summary>
        private SmartCardDLLEntry _SCardDLLEntry = null;

        /// <summary>
        /// Active processor. Methods cast it with 'as' to the interface for the provider type, so a
        /// processor of the wrong kind becomes null. The next call on it then throws
        /// NullReferenceException, which ExceptionHandler reports as FAIL.
        /// </summary>
        private ISCardProcessor _processor = null;

        /// <summary>
        /// Source of random lock PINs for OnLockUserPin. It is seeded from the millisecond part of
        /// the current time when the card is constructed, a value from 0 to 999.
        /// </summary>
        private System.Random _rnd = null;

        /// <summary>
        /// Optional callback that Update calls only for middleware processors, to learn the card's
        /// current ATR mode. When it is null, Update logs a warning and carries on without changing
        /// the ATR mode in _SCardInfo.
        /// </summary>
        public OnCheckActiveATRModeDelegate OnCheckActiveATRMode = null;

        /// <summary>
        /// Builds the card from reader attributes alone. It finds the registry association and
        /// preferred DLL entry, and it throws CommonException if either lookup fails or no plugin
        /// is cached. No processor is created here, so Initialize must run before any operation.
        /// </summary>
        public AgnosticSmartCard(SCardReaderAttribs cardReaderAttribs) : base(cardReaderAttribs)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;

            // A null argument is refused before any field is set, so no lookup ever runs without
            // reader attributes.
            if (cardReaderAttribs == null)
                throw new CommonException("Smart Card Reader Attributes object is invalid");

            this._rnd = new System.Random(DateTime.Now.Millisecond);
            this._SCardInfo = cardReaderAttribs.CardInfo;

            // Get the correct SCardInfoAssociation for our card:
            returnCode = SmartCardConfigXMLUtils.smartCardRegistry.GetSmartCardInfoAssociationBySCardInfo(_SCardInfo as SCardInfo, out _SCardInfoAssoc);
            // On failure the card information is dumped into the exception text, so the log names
            // the card that had no registry association.
            if (returnCode != CommonReturnCode.OK)
            {
                string sCardInfoString = string.Empty;
                DumpDetails.DumpSCardInfoToString(_SCardInfo, out sCardInfoString);
                throw new CommonException("Failed to get the Smart Card information association:\n" + sCardInfoString,
                                          returnCode);
            }

            // Get the correct SmartCardDLLEntry for our Platform mode:
            returnCode = this._SCardInfoAssoc.GetPreferredSmartCardDLLEntry(SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE |
                                                                            SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP |
                                                                            SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI, out _SCardDLLEntry);
            // The mask in the call above allows all three provider types. The association decides
            // which of them is preferred and returns that entry through _SCardDLLEntry.
            if (returnCode != CommonReturnCode.OK)
            {
                string sCardInfoString = string.Empty;
                DumpDetails.DumpSCardInfoToString(_SCardInfoAssoc.SmartCardInformation, out sCardInfoString);
                throw new CommonException("Failed to get the Smart Card DLL Entry for:\n" + sCardInfoString,
                                          returnCode);
            }

            // Get the cached instance of the processor DLL:
            if (this._SCardDLLEntry?.Tag == null)
            {
                // Reached when the entry is null or has no cached plugin in its Tag. Initialize
                // and Update both cast Tag to ISCardProcessorPlugin, so such a card is refused
                // here with NOT_AVAILABLE instead of failing later.
                string dllEntryString = string.Empty;
                DumpDetails.DumpSmartCardDLLEntryToString(_SCardDLLEntry, out dllEntryString);
                throw new CommonException("No cached Smart Card Processor Plugin instance is available for:\n" + dllEntryString,
                                          CommonReturnCode.NOT_AVAILABLE);
            }
        }

        /// <summary>
        /// Does the same work as the other constructor, but also passes a native card context to
        /// the base class. It refuses a zero context or missing CardInfo before any registry lookup
        /// runs.
        /// </summary>
        public AgnosticSmartCard(IntPtr hContext, SCardReaderAttribs cardReaderAttribs) : base(hContext, cardReaderAttribs)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;

            // IntPtr.Zero is the only context value refused; any other handle is accepted and
            // passed on to the base class unchecked.
            if (hContext == IntPtr.Zero)
                throw new CommonException("Smart Card context is invalid");

            if (cardReaderAttribs == null)
                throw new CommonException("Smart Card Reader Attributes object is invalid");

            // Checked here because the registry lookup below uses CardInfo through _SCardInfo.
            if (cardReaderAttribs.CardInfo == null)
                throw new CommonException("Smart Card Reader Attributes contains no valid Smart Card Information");

            this._rnd = new System.Random(DateTime.Now.Millisecond);
            this._SCardInfo = cardReaderAttribs.CardInfo;

            // Get the correct SCardInfoAssociation for our card:
            returnCode = SmartCardConfigXMLUtils.smartCardRegistry.GetSmartCardInfoAssociationBySCardInfo(_SCardInfo as SCardInfo, out _SCardInfoAssoc);
            // The same association lookup as in the other constructor; the dump shows the card
            // information that found no match.
            if (returnCode != CommonReturnCode.OK)
            {
                string sCardInfoString = string.Empty;
                DumpDetails.DumpSCardInfoToString(_SCardInfo, out sCardInfoString);
                throw new CommonException("Failed to get the Smart Card information association:\n" + sCardInfoString,
                                          returnCode);
            }

            // Get the correct SmartCardDLLEntry for our Platform mode:
            returnCode = this._SCardInfoAssoc.GetPreferredSmartCardDLLEntry(SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE |
                                                                            SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP |
                                                                            SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI, out _SCardDLLEntry);
            // This dump uses the association's own card information rather than _SCardInfo, so it
            // shows the entry that was found but had no usable DLL entry.
            if (returnCode != CommonReturnCode.OK)
            {
                string sCardInfoString = string.Empty;
                DumpDetails.DumpSCardInfoToString(_SCardInfoAssoc.SmartCardInformation, out sCardInfoString);
                throw new CommonException("Failed to get the Smart Card DLL Entry for:\n" + sCardInfoString,
                                          returnCode);
            }

            // Get the cached instance of the processor DLL:
            if (this._SCardDLLEntry?.Tag == null)
            {
                // The text differs slightly from the other constructor's message, but the code is
                // NOT_AVAILABLE in both.
                string dllEntryString = string.Empty;
                DumpDetails.DumpSmartCardDLLEntryToString(_SCardDLLEntry, out dllEntryString);
                throw new CommonException("No cached Smart Card Processor instance is available for:\n" + dllEntryString + " ",
                                          CommonReturnCode.NOT_AVAILABLE);
            }
        }

        /// <summary>
        /// Gets the processor for the preferred provider type and marks the card valid. Middleware
        /// and CIV processors come from the cached plugin. The PKCS#11 path builds a new
        /// AGSCardP11CSPWrapper and calls InitializeProcessor on it, and no other path calls
        /// InitializeProcessor here. Errors are logged as warnings and returned as common codes.
        /// </summary>
        public override CommonReturnCode Initialize()
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;

            try
            {
                // Tag was checked for null in the constructor. The cast throws
                // InvalidCastException if the cached object is not a plugin, and the catch below
                // reports that as FAIL.
                ISCardProcessorPlugin p = (ISCardProcessorPlugin)_SCardDLLEntry?.Tag;

                // Exactly one of the three branches runs, chosen by the provider type the registry
                // preferred when the card was constructed.
                if (_SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    // LEGACY cards use the factory that takes no arguments. Other categories pass
                    // the card information, so the plugin can choose a processor suited to that
                    // card.
                    if (this._SCardInfo.Category == SCardCategory.LEGACY)
                        this._processor = (ISCardMiddlewareProcessor)p.GetProcessorInstance();
                    else
                        this._processor = (ISCardMiddlewareProcessor)p.GetProcessorInstance(null, _SCardInfo);
                }
                else if (_SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                {
                    // The wrapper takes the reader attributes, association and DLL entry, and
                    // keeps what it needs from them; later PKCS#11 calls therefore pass no reader
                    // name.
                    this._processor = new AGSCardP11CSPWrapper(this._cardReaderAttribs, this._SCardInfoAssoc, this._SCardDLLEntry);
                    returnCode = this._processor.InitializeProcessor();
                    // A failed wrapper start stops Initialize with the wrapper's own code, and
                    // _isValid is set false in the catch.
                    if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("Failed to initialize AGSCardP11CSPWrapper instance for DLL Entry '" +
                                                  this._SCardDLLEntry.UniqueID + "'",
                                                  returnCode);
                }
                else if (_SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                    this._processor = (ICIVAPISmartCardProcessor)p.GetProcessorInstance();

                // Set whenever no exception escaped. This includes a provider type that matched
                // none of the branches, which leaves _processor unchanged.
                this._isValid = true;
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;

                // Any failure leaves the card invalid, so later guarded operations return
                // NOT_INITIALIZED instead of calling into a half-built processor.
                this._isValid = false;
                (returnCode, logMsg) = this.ExceptionHandler(ex);

                // Initialize logs at warning level, while the On... operations log their failures
                // as errors.
                LogManager.GetCurrentClassLogger()?.Warn(logMsg);
            }

            return returnCode;
        }

        /// <summary>
        /// Returns NOT_IMPLEMENTED every time and releases nothing; the current processor is
        /// released only at the start of Update.
        /// </summary>
        public override CommonReturnCode Unitialize()
        {
            return CommonReturnCode.NOT_IMPLEMENTED;
        }

        /// <summary>
        /// Rebinds the card to a newly chosen processor. While holding _opGuard it releases the
        /// current processor, looks up the association and DLL entry again, powers the card down
        /// and then resets it, gets the new processor, records the ATR mode or PKCS#11 applet in
        /// _SCardInfo, and finally reads and reapplies the active applet. A failure at any step
        /// stops the sequence there and returns the mapped code. _isValid is never changed here, so
        /// a failed Update leaves it as it was.
        /// </summary>
        public override CommonReturnCode Update()
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            // Carries the applet read near the end of Update into SetActiveApplet.
            IAppletInfo appletInfo = null;
            try
            {
                // Held for the whole sequence, so a second Update cannot release the processor
                // this one is rebuilding.
                lock (_opGuard)
                {
                    // Firstly, release the previous processor
                    returnCode = this.ReleaseProcessor((ISCardProcessorPlugin)_SCardDLLEntry?.Tag);
                    // If the plugin lacks ongoing-instance support, ReleaseProcessor returns OK
                    // without releasing anything. A null Tag makes it return ARGUMENT, and Update
                    // then stops before any new lookup.
                    if (returnCode != CommonReturnCode.OK)
                    {
                        string sCardInfoString = string.Empty;
                        DumpDetails.DumpSCardInfoToString(_SCardInfo, out sCardInfoString);
                        throw new CommonException("Failed to Release active processor for:\n" + sCardInfoString,
                                                  returnCode);
                    }

                    // Get the correct SCardInfoAssociation for our card:
                    returnCode = SmartCardConfigXMLUtils.smartCardRegistry.GetSmartCardInfoAssociationBySCardInfo(_SCardInfo as SCardInfo, out _SCardInfoAssoc);
                    // The association is looked up again from _SCardInfo, so the current registry
                    // contents decide the new processor.
                    if (returnCode != CommonReturnCode.OK)
                    {
                        string sCardInfoString = string.Empty;
                        DumpDetails.DumpSCardInfoToString(_SCardInfo, out sCardInfoString);
                        throw new CommonException("Failed to get the Smart Card Association for:\n" + sCardInfoString,
                                                  returnCode);
                    }

                    // Get the correct SmartCardDLLEntry for our Platform mode:
                    returnCode = this._SCardInfoAssoc.GetPreferredSmartCardDLLEntry(SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE |
                                                                                    SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP |
                                                                                    SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI, out _SCardDLLEntry);
                    // The same preference mask as in the constructors; the DLL entry chosen here
                    // can differ from the one just released.
                    if (returnCode != CommonReturnCode.OK)
                    {
                        string sCardInfoString = string.Empty;
                        DumpDetails.DumpSCardInfoToString(_SCardInfoAssoc.SmartCardInformation, out sCardInfoString);
                        throw new CommonException("Failed to get the Smart Card DLL Entry for:\n" + sCardInfoString,
                                                  returnCode);
                    }

                    // Get the cached instance of the processor DLL:
                    if (this._SCardDLLEntry?.Tag == null)
                    {
                        string dllEntryString = string.Empty;
                        DumpDetails.DumpSmartCardDLLEntryToString(_SCardDLLEntry, out dllEntryString);
                        throw new CommonException("No cached Smart Card Processor Plugin instance is available for:\n" + dllEntryString + " ",
                                                  CommonReturnCode.NOT_AVAILABLE);
                    }

                    // First power the card down to exit the current ATR mode:
                    this.ResetSmartCard(SCardDisposition.SCARD_UNPOWER_CARD, false);

                    // Secondly, reset the card and take on the preferred mode:
                    this.ResetSmartCard(SCardDisposition.SCARD_RESET_CARD, true);

                    // The plugin is read from the newly chosen entry, which may not be the plugin
                    // whose processor was released above.
                    ISCardProcessorPlugin p = (ISCardProcessorPlugin)_SCardDLLEntry?.Tag;
                    // Middleware path: get the processor in the same way as Initialize, then ask
                    // the optional callback for the ATR mode.
                    if (_SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                    {
                        if (this._SCardInfo.Category == SCardCategory.LEGACY)
                        {
                            this._processor = (ISCardMiddlewareProcessor)p.GetProcessorInstance();
                        }
                        else
                        {
                            this._processor = (ISCardMiddlewareProcessor)p.GetProcessorInstance(null, _SCardInfo);
                        }

                        // A failed callback aborts Update. A failure to write the reported mode
                        // into _SCardInfo only logs a warning, and Update continues with the card
                        // information as it was.
                        if (OnCheckActiveATRMode != null)
                        {
                            ATRMode atrMode = ATRMode.COMPATABILITY;
                            // The callback's code decides success; the starting COMPATABILITY
                            // value matters only if the callback returns OK without writing
                            // atrMode.
                            returnCode = OnCheckActiveATRMode(out atrMode);
                            if (returnCode != CommonReturnCode.OK)
                                throw new CommonException("OnCheckActiveATRMode failed", returnCode);

                            // The detected mode is written into the shared card information
                            // object, so later reads of _SCardInfo see it.
                            returnCode = SmartCardConfig.UpdateSCardInfoObjectWithNewATRMode(_SCardInfo as SCardInfo, atrMode);
                            if (returnCode != CommonReturnCode.OK)
                            {
                                LogManager.GetCurrentClassLogger()?.Warn("Agnostic card " +
                                    this._SCardInfo.CardSeriesString + " in " +
                                    this._cardReaderAttribs.CardReaderName +
                                    " was unable to determine the current platform ATR mode");
                            }

                        }
                        else
                        {
                            // No callback is set, so the ATR mode in _SCardInfo is left unchanged.
                            LogManager.GetCurrentClassLogger()?.Warn("Agnostic card " +
                                                                     this._SCardInfo.CardSeriesString + " in " +
                                                                     this._cardReaderAttribs.CardReaderName +
                                                                     " has not been configured to handle platform ATR checking.");
                        }
                    }
                    else if (_SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                    {
                        // An existing PKCS#11 wrapper is reused when it belongs to the same DLL
                        // entry, compared by UniqueID; a reused wrapper is not initialized again
                        // and only receives the current reader attributes. In every other case a
                        // new wrapper is built and initialized, including when the old processor
                        // is not a wrapper and the 'as' cast gives null.
                        if ((this._processor == null) ||
                            (((this._processor as IAGSCardP11Wrapper)?.DLLEntryUniqueID !=
                              this._SCardDLLEntry.UniqueID)))
                        {
                            this._processor = new AGSCardP11CSPWrapper(_cardReaderAttribs, this._SCardInfoAssoc, this._SCardDLLEntry);
                            returnCode = this._processor.InitializeProcessor();
                            if (returnCode != CommonReturnCode.OK)
                                throw new CommonException("Failed to initialize AGSCardP11CSPWrapper instance for DLL Entry '" +
                                                          this._SCardDLLEntry.UniqueID + "'",
                                                          returnCode);
                        }
                        else
                        {
                            (this._processor as IAGSCardP11Wrapper).CardReaderAttribs = _cardReaderAttribs;
                        }

                        // Runs for new and reused wrappers alike, and a failure aborts Update
                        // before the applet is read.
                        returnCode = SmartCardConfig.UpdateSCardInfoObjectPKCS11ActiveApplet(_SCardInfo as SCardInfo);
                        if (returnCode != CommonReturnCode.OK)
                            throw new CommonException("Failed set the active applet for PKCS#11 CSP Processor '" + this._SCardDLLEntry.UniqueID + "'",
                                                      returnCode);
                    }
                    else if (_SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                    {
                        // CIV processors cannot report an applet: if GetActiveApplet below has to ask
                        // the processor, it gets NOT_IMPLEMENTED and Update stops with that code.
                        this._processor = (ICIVAPISmartCardProcessor)p.GetProcessorInstance();
                    }

                    // Thirdly, get and reset the active applet
                    returnCode = this.GetActiveApplet(out appletInfo);
                    // The applet read here is passed straight back to SetActiveApplet, so the new
                    // processor is told to use the applet that is reported as active.
                    if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("Failed to get the active smart card applet",
                                                  returnCode);

                    // A failure here leaves the new processor in place, because _processor was
                    // already replaced earlier in Update.
                    returnCode = this.SetActiveApplet(appletInfo);
                    if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("Failed to set the active smart card applet",
                                                  returnCode);
                }
            }
            catch (Exception ex)
            {
                // As in Initialize, the failure is logged as a warning and its mapped code is
                // returned.
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Warn(logMsg);
            }

            return returnCode;
        }

        // PROTECTED:
        protected CommonReturnCode ReleaseProcessor(ISCardProcessorPlugin plugin)
        {
            // Gives the current processor back to the plugin, but only when the plugin reports
            // SCARD_SUPPORTS_ONGOING_INSTANCE_HANDLING. Without that flag nothing is released and
            // OK is returned. A null plugin gives ARGUMENT, and any release failure is returned as
            // the plugin's code.
            CommonReturnCode returnCode = CommonReturnCode.OK;

            // The processor travels through a local object variable because
            // ReleaseProcessorInstance takes an object by ref; whatever is written back into it is
            // not stored in _processor.
            object proc = null;

            try
            {
                if (plugin == null)
                    throw new CommonException("Plugin interface argument is invalid",
                    CommonReturnCode.ARGUMENT);

                // HasFlag tests only this one bit, so the plugin may set other flags as well.
                if (plugin.PluginFlags.HasFlag(SCardProcessorPluginFlags.SCARD_SUPPORTS_ONGOING_INSTANCE_HANDLING))
                {
                    proc = this._processor;
                    // The code returned by the plugin becomes the code of the exception thrown
                    // below, and so the code this method returns.
                    returnCode = plugin.ReleaseProcessorInstance(ref proc);
                    if (returnCode != CommonReturnCode.OK)
                    {
                        string errorMsg = string.Empty;
                        // The message only names the kind of processor that failed. An entry whose
                        // provider type matches none of the three gets the generic text.
                        if (_SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                            errorMsg = "Failed to release middleware processor instance";
                        else if (_SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                            errorMsg = "Failed to release P11 CSP processor instance";
                        else if (_SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                            errorMsg = "Failed to release CIV API processor instance";
                        else
                            errorMsg = "Unidentified processor instance";
                        throw new CommonException(errorMsg, returnCode);
                    }
                }
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Warn(logMsg);
            }

            return returnCode;
        }

        /// <summary>
        /// Asks the active processor which applet is selected. Middleware codes pass through
        /// unchanged, and a PKCS#11 code other than CKR_OK becomes an exception that
        /// ExceptionHandler maps to a common code. CIV always answers NOT_IMPLEMENTED with a null
        /// applet. The out value is assigned in finally, so it is null on every failure path.
        /// </summary>
        protected override CommonReturnCode OnGetActiveApplet(out IAppletInfo outAppletInfo)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            IAppletInfo appletInfo = null;

            try
            {
                // Checked before the provider type is read, so an invalid card never reaches a
                // processor call.
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                // The middleware result code is both the success test and the value thrown on
                // failure.
                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    returnCode = (this._processor as ISCardMiddlewareProcessor).GetActiveApplet(out appletInfo);
                    if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("Failed to successfully execute the Middleware method 'GetActiveApplet'",
                                                  returnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                {
                    // The PKCS#11 wrapper reports its own code type, and that code travels inside
                    // PKCS11Exception until ExceptionHandler converts it.
                    PKCS11ReturnCode p11ReturnCode = (this._processor as IAGSCardP11Wrapper).GetActiveApplet(out appletInfo);
                    if (p11ReturnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("Failed to successfully execute the PKCS#11CSP method 'GetActiveApplet'",
                                                  p11ReturnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    // No exception is thrown for CIV, so the warning is logged but the catch
                    // block's error log is not.
                    appletInfo = null;
                    returnCode = CommonReturnCode.NOT_IMPLEMENTED;
                    LogManager.GetCurrentClassLogger()?.Warn("CIV Processors do not support multiple applets. Is the Smart Card definition erroneous?");
                }
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                // Cleared so that a partial result from the processor never reaches the caller.
                appletInfo = null;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }
            finally
            {
                // Runs on success and failure alike, so the out parameter is always assigned.
                outAppletInfo = appletInfo;
            }
            
            return returnCode;
        }

        /// <summary>
        /// The set counterpart of OnGetActiveApplet. The applet object is passed to the processor
        /// without checking, and CIV returns NOT_IMPLEMENTED with a warning and without calling the
        /// processor.
        /// </summary>
        protected override CommonReturnCode OnSetActiveApplet(IAppletInfo appletInfo)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;

            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                // A middleware code other than OK becomes a CommonException carrying that same
                // code.
                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    returnCode = (this._processor as ISCardMiddlewareProcessor).SetActiveApplet(appletInfo);
                    if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("Failed to successfully execute the Middleware method 'SetActiveApplet'",
                                                  returnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                {
                    // A null applet is not refused here; the wrapper receives it as given.
                    PKCS11ReturnCode p11ReturnCode = (this._processor as IAGSCardP11Wrapper).SetActiveApplet(appletInfo);
                    if (p11ReturnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("Failed to successfully execute the PKCS#11CSP method 'SetActiveApplet'",
                                                  p11ReturnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    // Update uses this same result, so a CIV card whose applet is requested or set
                    // ends with NOT_IMPLEMENTED.
                    returnCode = CommonReturnCode.NOT_IMPLEMENTED;
                    LogManager.GetCurrentClassLogger()?.Warn("CIV Processors do not support multiple applets. Is the Smart Card definition erroneous?");
                }
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }

            return returnCode;
        }

        /// <summary>
        /// Lists labels for the content on the card: key container names for middleware,
        /// association labels for PKCS#11 and certificate dictionary keys for CIV. An empty card is
        /// not an error, because each back end's empty result becomes NOTHING_ENUMERATED. On CIV
        /// that leaves the list null, while middleware and PKCS#11 return whatever list their
        /// processor produced.
        /// </summary>
        protected override CommonReturnCode OnEnumerateAssociatedAppletContent(out List<string> outAssociationLabels)
        {
            // Assigned at once as well as in finally, so the out parameter has a value on every
            // path.
            outAssociationLabels = null;
            List<string> associationLabels = null;
            CommonReturnCode returnCode = CommonReturnCode.OK;
            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                // NOTHING_ENUMERATED from the middleware is allowed through unchanged as this
                // method's result.
                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    returnCode = (this._processor as ISCardMiddlewareProcessor).EnumerateKeyContainers(_cardReaderAttribs.CardReaderName, out associationLabels);
                    // Only OK and NOTHING_ENUMERATED count as normal; any other middleware code is
                    // thrown and returned.
                    if ((returnCode != CommonReturnCode.OK) &&
                        returnCode != CommonReturnCode.NOTHING_ENUMERATED)
                        throw new CommonException("Failed to successfully execute the Middleware method 'EnumerateKeyContainers'",
                                                  returnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                {
                    // CKR_FILE_NOT_FOUND is the PKCS#11 wrapper's way of saying there are no
                    // labels.
                    PKCS11ReturnCode p11ReturnCode = (this._processor as IAGSCardP11Wrapper).EnumerateAssociationLabels(out associationLabels);
                    if ((p11ReturnCode != PKCS11ReturnCode.CKR_OK) &&
                        p11ReturnCode != PKCS11ReturnCode.CKR_FILE_NOT_FOUND)
                        throw new PKCS11Exception("Failed to successfully execute the PKCS#11 CSP Processor method 'EnumerateAssociationLabels'",
                                                  p11ReturnCode);

                    // Worked case: if the wrapper returns CKR_FILE_NOT_FOUND, the method returns
                    // NOTHING_ENUMERATED, not an error, together with whatever list the wrapper
                    // gave.
                    if (p11ReturnCode == PKCS11ReturnCode.CKR_FILE_NOT_FOUND)
                        returnCode = CommonReturnCode.NOTHING_ENUMERATED;
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    // CIV keeps no named containers, so the certificate dictionary read for this
                    // reader supplies the labels.
                    PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).GetAllX509Certificates(_cardReaderAttribs.CardReaderName,
                                                                                                                 out Dictionary<string, byte[]> certs);
                    if ((civReturnCode != PIVAPIReturnCode.PIV_OK) &&
                        civReturnCode != PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                        throw new PIVAPIException("Failed to successfully execute the CIV API Processor method 'GetAllX509Certificatess'",
                                                  civReturnCode);

                    // Only the dictionary keys are kept and the certificate bytes are dropped. For
                    // example, certificates stored under two keys give a two-entry label list.
                    if (civReturnCode == PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                        returnCode = CommonReturnCode.NOTHING_ENUMERATED;
                    else
                        associationLabels = certs.Keys.ToList();
                }
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
            }
            catch (Exception ex)
            {
                // Failure always returns a null list, never a partial one.
                associationLabels = null;
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }
            finally
            {
                // The local list is copied to the out parameter after success, failure or an early
                // return.
                outAssociationLabels = associationLabels;
            }

            return returnCode;
        }

        /// <summary>
        /// Reads the card serial number from the active back end. Middleware and CIV get the reader
        /// name, while the PKCS#11 wrapper was built with the reader attributes and needs no name.
        /// Every non-OK native code becomes an exception, and on any failure cardSerialNo is null.
        /// </summary>
        protected override CommonReturnCode OnGetSerialNumber(out string cardSerialNo)
        {
            string sn = string.Empty;
            CommonReturnCode returnCode = CommonReturnCode.OK;
            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                // Middleware reports the serial number as a string through its out parameter.
                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    returnCode = (this._processor as ISCardMiddlewareProcessor).GetSmartCardSerialNumber(_cardReaderAttribs.CardReaderName, out sn);
                    if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("Failed to successfully execute the Middleware method 'GetSmartCardSerialNumber'",
                                                  returnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                {
                    // Any PKCS#11 code other than CKR_OK is returned through ExceptionHandler as a
                    // mapped common code.
                    PKCS11ReturnCode p11ReturnCode = (this._processor as IAGSCardP11Wrapper).GetSmartCardSerialNumber(out sn);
                    if (p11ReturnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("Failed to succesfully execute the PKCS#11 CSP method 'GetSmartCardSerialNumber'",
                                                  p11ReturnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).GetCardSerialNumber(_cardReaderAttribs.CardReaderName, out sn);
                    if (civReturnCode != PIVAPIReturnCode.PIV_OK)
                        throw new PIVAPIException("Failed to succesfully execute the CIVAPI Processor method 'GetCardSerialNumber'",
                                                  civReturnCode);
                }
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                // A null serial number, rather than an empty one, tells the caller that the read
                // failed.
                sn = null;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }
            finally
            {
                cardSerialNo = sn;
            }

            return returnCode;
        }

        /// <summary>
        /// Returns the CIV card context bytes as the card's unique reference data. Every other
        /// provider type answers NOT_IMPLEMENTED with a null array, and no processor call is made
        /// for them.
        /// </summary>
        protected override CommonReturnCode OnGetCardUniqueReferenceData(out byte[] outReferenceData)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            byte[] refData = null;
            try
            {
                // No _isValid check is made here, as in the card encryption and card
                // authentication certificate lookups.
                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    // The card context read for this reader becomes the reference data, byte for
                    // byte.
                    PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).GetCardContext(_cardReaderAttribs.CardReaderName, out refData);
                    if (civReturnCode != PIVAPIReturnCode.PIV_OK)
                        throw new PIVAPIException("Failed to succesfully execute the CIVAPI Processor method 'GetCardContext'",
                                                  civReturnCode);
                }
                else
                {
                    // NOT_IMPLEMENTED is returned without an exception, so only a warning is
                    // logged.
                    returnCode = CommonReturnCode.NOT_IMPLEMENTED;
                    LogManager.GetCurrentClassLogger().Warn("Currently only CIV API Processors support Unique Reference Data methods");
                }
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                refData = null;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }
            finally
            {
                outReferenceData = refData;
            }

            return returnCode;
        }

        /// <summary>
        /// Generates a key pair on the card and returns a certificate signing request for it. After
        /// the argument and read-only checks, the requested key pair type is mapped to each back
        /// end's own type. Middleware and PKCS#11 accept only the signature and key-management
        /// types, while CIV also maps card authentication, authentication and the archived types.
        /// CIV returns the request as raw bytes, which are encoded in Base64 so every path gives
        /// the caller a string.
        /// </summary>
        protected override CommonReturnCode OnCreateKeyPairAndCSR(string associationLabel,
                                                                  string userPin,
                                                                  SmartCardKeyPairType keyPairType,
                                                                  uint keySize,
                                                                  string CDN,
                                                                  out string CSR)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            string generatedCSR = string.Empty;
            try
            {
                // An uninitialized card is refused before any argument is looked at.
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                if (this._SCardDLLEntry == null)
                    throw new CommonException("Smart Card DLL Entry is invalid", CommonReturnCode.INVALID_OPERATION);

                // Middleware and PKCS#11 use the label as the container or entry name; the CIV
                // branch checks it here but does not use it.
                if (string.IsNullOrWhiteSpace(associationLabel))
                    throw new CommonException("The associationLabel argument is invalid",
                                              CommonReturnCode.ARGUMENT);

                if (string.IsNullOrWhiteSpace(userPin))
                    throw new CommonException("The userPin argument is invalid",
                                              CommonReturnCode.ARGUMENT);

                // NONE is refused here; other unsupported types are refused later by each branch's
                // mapping.
                if (keyPairType == SmartCardKeyPairType.SCARD_KEY_PAIR_TYPE_NONE)
                    throw new CommonException("The keyPairType argument is invalid",
                                              CommonReturnCode.ARGUMENT);

                // Worked case: 2048 % 1024 is 0 and passes, while 1536 % 1024 is 512 and is
                // refused with ARGUMENT. A keySize of 0 also passes this test, and CIV refuses it
                // below.
                if ((keySize % 1024) != 0)
                    throw new CommonException("The KeySize argument is invalid. Must be divisible by 1024",
                                              CommonReturnCode.ARGUMENT);

                // The distinguished name text is passed on unchanged to whichever back end creates
                // the request.
                if (string.IsNullOrWhiteSpace(CDN))
                    throw new CommonException("The CDN argument is invalid",
                                              CommonReturnCode.ARGUMENT);

                // The return from inside try still runs finally, so CSR is set to the empty string
                // on this read-only path as well.
                if (this._processor.ReadOnly)
                {
                    LogManager.GetCurrentClassLogger().Warn("Active " + this._SCardDLLEntry.ProviderType.ToStringValue() +
                                                            " processor for the " + this._SCardInfo.CardSeriesString +
                                                            " Smart Card in " + _cardReaderAttribs.CardReaderName +
                                                            " is Read Only");
                    return CommonReturnCode.READ_ONLY;
                }

                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    // NONE is only a starting value; the mapping below either replaces it or
                    // throws.
                    CMSCertificateType cmsCertType = CMSCertificateType.CMS_CERT_TYPE_NONE;
                    // Middleware names its slots by certificate type: signature keys go to the
                    // card holder slot and key-management keys to the card encryption slot. Any
                    // other key pair type is refused with INVALID_OPERATION.
                    if (keyPairType == SmartCardKeyPairType.SCARD_KEY_PAIR_TYPE_RSA_1024_2048_SIGNATURE)
                        cmsCertType = CMSCertificateType.CMS_CERT_TYPE_CARD_HOLDER;
                    else if (keyPairType == SmartCardKeyPairType.SCARD_KEY_PAIR_TYPE_RSA_1024_2048_KEY_MANAGEMENT)
                        cmsCertType = CMSCertificateType.CMS_CERT_TYPE_CARD_ENCRYPTION;
                    else
                        throw new CommonException("Can not determine the required RSA Key Pair type for middleware processor",
                                                  CommonReturnCode.INVALID_OPERATION);

                    // The size that passed the check above reaches the middleware unchanged; here
                    // the middleware decides whether 3072 or 4096 is accepted.
                    returnCode = (this._processor as ISCardMiddlewareProcessor).CreateKeyPairAndCSR(_cardReaderAttribs.CardReaderName,
                                                                                                    associationLabel,
                                                                                                    userPin,
                                                                                                    cmsCertType,
                                                                                                    keySize,
                                                                                                    CDN,
                                                                                                    out generatedCSR);
                    if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("Failed to successfully execute Middleware method 'CreateKeyPairAndCSR'",
                                                  returnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                {
                    PKCS11ReturnCode pkcsReturnCode = PKCS11ReturnCode.CKR_OK;
                    P11KeyPairType p11KeyPairType = P11KeyPairType.NONE;

                    if (this._processor.ReadOnly)
                    {
                        LogManager.GetCurrentClassLogger().Warn("Active " + this._SCardDLLEntry.ProviderType.ToStringValue() +
                                                                " processor for the " + this._SCardInfo.CardSeriesString +
                                                                " Smart Card in " + _cardReaderAttribs.CardReaderName +
                                                                " is Read Only");
                        return CommonReturnCode.READ_ONLY;
                    }

                    // The same two-way mapping as for middleware, expressed as PKCS#11 signing or
                    // encryption key pair types.
                    if (keyPairType == SmartCardKeyPairType.SCARD_KEY_PAIR_TYPE_RSA_1024_2048_SIGNATURE)
                        p11KeyPairType = P11KeyPairType.PKCS11_KEY_PAIR_TYPE_SIGNING;
                    else if (keyPairType == SmartCardKeyPairType.SCARD_KEY_PAIR_TYPE_RSA_1024_2048_KEY_MANAGEMENT)
                        p11KeyPairType = P11KeyPairType.PKCS11_KEY_PAIR_TYPE_ENCRYPTION;
                    else
                        throw new CommonException("Can not determine the required RSA Key Pair type for PKCS#11 CSP Processor",
                                                  CommonReturnCode.INVALID_OPERATION);

                    // Like the other PKCS#11 calls, this one takes no reader name, because the
                    // wrapper holds the reader attributes.
                    pkcsReturnCode = (this._processor as IAGSCardP11Wrapper).CreateKeyPairAndCSR(associationLabel,
                                                                                                 userPin,
                                                                                                 p11KeyPairType,
                                                                                                 keySize,
                                                                                                 CDN,
                                                                                                 out generatedCSR);
                    if (pkcsReturnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("Failed to successfully execute PKCS#11 CSP method 'CreateKeyPairAndCSR'",
                                                  pkcsReturnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    // CIV takes 1024 and 2048 bit keys: smaller sizes are rejected here, and 3072
                    // maps to INVALID below.
                    if (keySize < 1024)
                        throw new CommonException("CIVAPI Processor supports RSA 1024 key pairs and above");

                    // Only exact matches in KeySizeIntegerToAlgoID succeed, so 4096 passes the
                    // divisibility check above and is refused here with INVALID_OPERATION.
                    AlgoId civAlgoId = KeySizeIntegerToAlgoID(keySize);
                    if (civAlgoId == AlgoId.INVALID)
                        throw new CommonException("Can not determin the required RSA Key Pair size for CIVAPI Processor",
                                                  CommonReturnCode.INVALID_OPERATION);

                    // The key pair type selects the CIV key slot, and a type without a case in
                    // SmartCardKeyPairTypeToCIVKeyType gives CIVKeyType.NULL and is refused.
                    CIVKeyType civKeyType = SmartCardKeyPairTypeToCIVKeyType(keyPairType);
                    if (civKeyType == CIVKeyType.NULL)
                        throw new CommonException("Can not determine the required RSA Key Pair type for CIVAPI Processor",
                                                  CommonReturnCode.INVALID_OPERATION);

                    // The PIN goes to CIV as ASCII bytes, and Encoding.ASCII writes '?' for any
                    // character outside ASCII.
                    PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).GenerateKeyPairAndCSR(_cardReaderAttribs.CardReaderName,
                                                                                                                    Encoding.ASCII.GetBytes(userPin),
                                                                                                                    civKeyType,
                                                                                                                    civAlgoId,
                                                                                                                    CDN,
                                                                                                                    out byte[] CSR_local);
                    if (civReturnCode != PIVAPIReturnCode.PIV_OK)
                        throw new PIVAPIException("GenerateKeyPairAndCSR failed for CIVAPI Processor",
                                                  civReturnCode);

                    // Worked case: request bytes 0x30 0x82 0x01 become the text "MIIB".
                    generatedCSR = Convert.ToBase64String(CSR_local);
                }
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);

                // Every branch that gets here succeeded, so OK is reported whatever code variable
                // that branch used.
                returnCode = CommonReturnCode.OK;
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                // A failure always returns an empty CSR, never a partial one.
                generatedCSR = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }
            finally
            {
                // Runs on the success path, the read-only return and the failure path alike.
                CSR = generatedCSR;
            }

            return returnCode;
        }

        /// <summary>
        /// Deletes every key container or content entry on the card after the user PIN and
        /// read-only checks. For PKCS#11 an empty card, reported as CKR_FILE_NOT_FOUND, counts as
        /// success. Middleware and CIV treat any non-OK code as a failure.
        /// </summary>
        protected override CommonReturnCode OnDeleteAllAssociatedAppletContent(string userPin)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            string logMsg = string.Empty;
            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                if (this._SCardDLLEntry == null)
                    throw new CommonException("Smart Card DLL Entry is invalid", CommonReturnCode.INVALID_OPERATION);

                // Only the PIN is needed, because this removes everything rather than a labelled
                // item.
                if (string.IsNullOrWhiteSpace(userPin))
                    throw new CommonException("The userPin argument is invalid", CommonReturnCode.ARGUMENT);

                // A read-only processor returns READ_ONLY before any deletion is tried, and only a
                // warning is logged.
                if (this._processor.ReadOnly)
                {
                    LogManager.GetCurrentClassLogger().Warn("Active " + this._SCardDLLEntry.ProviderType.ToStringValue() +
                                                            " processor for the " + this._SCardInfo.CardSeriesString +
                                                            " Smart Card in " + _cardReaderAttribs.CardReaderName +
                                                            " is Read Only");
                    return CommonReturnCode.READ_ONLY;
                }

                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    // The PIN goes to the middleware as a string, together with the reader name.
                    returnCode = (this._processor as ISCardMiddlewareProcessor).DeleteAllKeyContainers(_cardReaderAttribs.CardReaderName, userPin);
                    if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("Failed to successfully execute Middleware method 'DeleteAllKeyContainers'",
                                                  returnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                {
                    PKCS11ReturnCode p11ReturnCode = PKCS11ReturnCode.CKR_OK;
                    // Worked case: deleting from an already empty PKCS#11 card returns
                    // CKR_FILE_NOT_FOUND, which passes the check below, and the method returns OK.
                    p11ReturnCode = (this._processor as IAGSCardP11Wrapper).DeleteAllAssociatedCardContentEntries(userPin);
                    if ((p11ReturnCode != PKCS11ReturnCode.CKR_OK) &&
                        p11ReturnCode != PKCS11ReturnCode.CKR_FILE_NOT_FOUND)
                        throw new PKCS11Exception("Failed to successfully execute PKCS#11 CSP method 'DeleteAllAssociatedCardContentEntries'",
                                                  p11ReturnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    PIVAPIReturnCode civReturnCode = PIVAPIReturnCode.PIV_OK;
                    // CIV takes the PIN as ASCII bytes, not as a string.
                    civReturnCode = (this._processor as ICIVAPISmartCardProcessor).DeleteAllCardContent(_cardReaderAttribs.CardReaderName,
                                                                                                  Encoding.ASCII.GetBytes(userPin));
                    if (civReturnCode != PIVAPIReturnCode.PIV_OK)
                        throw new PIVAPIException("Failed to successfully execute PIVAPI CSP method 'DeleteAllCardContent'",
                                                  civReturnCode);
                }
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);

                // The native code of whichever branch ran is not kept, so a tolerated
                // CKR_FILE_NOT_FOUND is still reported as OK.
                returnCode = CommonReturnCode.OK;
            }
            catch (Exception ex)
            {
                logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }

            return returnCode;
        }

        /// <summary>
        /// Writes a certificate into the slot or container named by associationLabel. The data is
        /// first reduced from PEM text to its Base64 body: the begin and end header byte sequences
        /// are removed, and then every CR and LF byte. The result goes to the back end as it is,
        /// and CIV is told that its format is Base64 PEM. Middleware accepts only signing and
        /// key-management certificates.
        /// </summary>
        protected override CommonReturnCode OnImportCertificate(string associationLabel,
                                                                string userPin,
                                                                SmartCardCertType certType,
                                                                byte[] certData)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                if (string.IsNullOrWhiteSpace(associationLabel))
                    throw new CommonException("The associationLabel argument is invalid", CommonReturnCode.ARGUMENT);

                if (string.IsNullOrWhiteSpace(userPin))
                    throw new CommonException("The userPin argument is invalid", CommonReturnCode.ARGUMENT);

                // SCARD_CERT_NONE is refused here; each branch refuses other types it cannot map.
                if (certType == SmartCardCertType.SCARD_CERT_NONE)
                    throw new CommonException("Certificate type is invalid", CommonReturnCode.ARGUMENT);

                // Only null is refused; an empty array goes on to the strip step and the back end.
                if (certData == null)
                    throw new CommonException("The certData argument is invalid", CommonReturnCode.ARGUMENT);

                // Worked case: a PEM file made of the begin header, several Base64 lines each
                // ending in CR LF, and the end header becomes one unbroken Base64 run. Spaces or
                // tabs are not removed.
                certData = certData.FindAndRemoveAllMatchingSubArrays(Encoding.ASCII.GetBytes(SmartCardAPIResource.X509_CERT_BEGIN_HEADER))
                                   .FindAndRemoveAllMatchingSubArrays(Encoding.ASCII.GetBytes(SmartCardAPIResource.X509_CERT_END_HEADER))
                                   .FindAndRemoveAllMatchingSubElements((byte)'\r')
                                   .FindAndRemoveAllMatchingSubElements((byte)'\n');
                // The stripped array replaces certData, so a null result from the helper chain
                // stops the import with INVALID_OPERATION.
                if (certData == null)
                    throw new CommonException("Failed to strip unwanted content from Certificate Data array",
                                              CommonReturnCode.INVALID_OPERATION);

                // The read-only check comes after stripping, so a read-only card still has its
                // certificate data processed before READ_ONLY is returned.
                if (this._processor.ReadOnly)
                {
                    LogManager.GetCurrentClassLogger().Warn("Active " + this._SCardDLLEntry.ProviderType.ToStringValue() +
                                                            " processor for the " + this._SCardInfo.CardSeriesString +
                                                            " Smart Card in " + _cardReaderAttribs.CardReaderName +
                                                            " is Read Only");
                    return CommonReturnCode.READ_ONLY;
                }

                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    // Uses the same certificate-to-slot mapping as key pair creation: signing goes
                    // to the card holder slot and key management to the card encryption slot.
                    // Other types return NOT_IMPLEMENTED through the exception.
                    CMSCertificateType cmsCertType = CMSCertificateType.CMS_CERT_TYPE_NONE;
                    if (certType == SmartCardCertType.SCARD_CERT_TYPE_SIGNING)
                        cmsCertType = CMSCertificateType.CMS_CERT_TYPE_CARD_HOLDER;
                    else if (certType == SmartCardCertType.SCARD_CERT_TYPE_KEY_MANAGEMENT)
                        cmsCertType = CMSCertificateType.CMS_CERT_TYPE_CARD_ENCRYPTION;
                    else
                        throw new CommonException("Certificate type '" + certType.ToStringValue() + "' unsupported",
                                                  CommonReturnCode.NOT_IMPLEMENTED);
                     // The second argument is an empty string, and the label and PIN follow it.
                     returnCode = (this._processor as ISCardMiddlewareProcessor).ImportCertificate(_cardReaderAttribs.CardReaderName,
                                                                                                   string.Empty,
                                                                                                   associationLabel,
                                                                                                   userPin,
                                                                                                   cmsCertType,
                                                                                                   certData);
                     if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("Failed to successfully execute Middleware method 'ImportCertificate'",
                                                  returnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                {
                    // The PKCS#11 wrapper takes no certificate type, so the association label
                    // alone decides where the certificate goes.
                    PKCS11ReturnCode pkcsReturnCode = (this._processor as IAGSCardP11Wrapper).ImportCertificate(associationLabel,
                                                                                                                userPin,
                                                                                                                certData);
                    if (pkcsReturnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("Failed to successfully execute PKCS#11 CSP method 'ImportCertificate'",
                                                  pkcsReturnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    // certType selects the CIV slot; associationLabel was checked for emptiness
                    // but this branch does not use it.
                    CIVKeyType civKeyType = SmartCardCertTypeToCIVKeyType(certType);
                    if (civKeyType == CIVKeyType.NULL)
                        throw new CommonException("Can not determin the required CIV Key Type for CIVAPI Processor",
                                                  CommonReturnCode.INVALID_OPERATION);

                    // The format argument tells CIV that the bytes are Base64 text, which matches
                    // the stripping done above.
                    PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).ImportX509Certificate(_cardReaderAttribs.CardReaderName,
                                                                                                                     Encoding.ASCII.GetBytes(userPin),
                                                                                                                     civKeyType,
                                                                                                                     CertFormat.PIV_CERT_FORMAT_BASE64_PEM,
                                                                                                                     certData);
                    if (civReturnCode != PIVAPIReturnCode.PIV_OK)
                        throw new PIVAPIException("Failed to succesfully execute CIVAPI Processor method 'ImportX509Certificate",
                                                  civReturnCode);
                }
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);

                returnCode = CommonReturnCode.OK;
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }

            return returnCode;
        }

        /// <summary>
        /// For CIV cards only, moves the content held in two reserved key slots into the live PIV
        /// authentication and signature slots. It first lists the card content and requires both
        /// reserved labels. It then moves reserved slot 27 to the PIV authentication key and
        /// reserved slot 29 to the signature key, in that order, so if the second move fails the
        /// first has already taken place. Middleware and PKCS#11 return NOT_IMPLEMENTED.
        /// </summary>
        protected override CommonReturnCode OnMoveReservedAssociatedContentToLive(string userPin)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;

            try
            {
                // An uninitialized card is refused before the content is listed.
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                if (string.IsNullOrWhiteSpace(userPin))
                    throw new CommonException("The userPin argument is invalid", CommonReturnCode.ARGUMENT);

                if (this._processor.ReadOnly)
                {
                    LogManager.GetCurrentClassLogger().Warn("Active " + this._SCardDLLEntry.ProviderType.ToStringValue() +
                                                            " processor for the " + this._SCardInfo.CardSeriesString +
                                                            " Smart Card in " + _cardReaderAttribs.CardReaderName +
                                                            " is Read Only");
                    return CommonReturnCode.READ_ONLY;
                }

                // Only CIV has the reserved slots this operation works on.
                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    // The card must already list content. An enumeration that returns anything
                    // other than OK aborts with that code; a null or empty list aborts with FAIL.
                    returnCode = this.OnEnumerateAssociatedAppletContent(out List<string> outAssociationLabels);
                    if (returnCode != CommonReturnCode.OK || outAssociationLabels == null || outAssociationLabels.Count == 0)
                        throw new CommonException("OnMoveReservedAssociatedContentToLive failed to find required card content",
                                                  returnCode);

                    // Both reserved labels, "1A" (CIV_RESERVED_27) and "1C" (CIV_RESERVED_29),
                    // must be present; the inner test names the same two labels by their slots.
                    if ((!outAssociationLabels.Contains("1A")) ||
                        (!outAssociationLabels.Contains("1C")))
                    {
                        if ((!outAssociationLabels.Contains(CIVKeyType.CIV_RESERVED_27.ToStringValue())) ||
                            (!outAssociationLabels.Contains(CIVKeyType.CIV_RESERVED_29.ToStringValue())))
                            throw new CommonException("OnMoveReservedAssociatedContentToLive required content is missing", CommonReturnCode.NOT_PRESENT);
                    }

                    // Move reserved Authentication Key to the PIV Authentication Key:
                    PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).MoveKeyAndAssociatedContent(_cardReaderAttribs.CardReaderName,
                                                                                                                                Encoding.ASCII.GetBytes(userPin),
                                                                                                                                CIVKeyType.CIV_RESERVED_27,
                                                                                                                                CIVKeyType.CIV_CL_PIV_AAK);
                    // A failure here returns before the second move, so the signature slot is left
                    // untouched.
                    if (civReturnCode != PIVAPIReturnCode.PIV_OK)
                        throw new PIVAPIException("Failed to succesfully execute CIVAPI Processor method 'MoveKeyAndAssociatedContent' for Authentication Key update",
                                                  civReturnCode);


                    // Move reserved Digital Signing Key to Signing Key:
                    civReturnCode = (this._processor as ICIVAPISmartCardProcessor).MoveKeyAndAssociatedContent(_cardReaderAttribs.CardReaderName,
                                                                                                                Encoding.ASCII.GetBytes(userPin),
                                                                                                                CIVKeyType.CIV_RESERVED_29,
                                                                                                                CIVKeyType.CIV_CL_PIV_SIG);
                    // A failure here comes after the authentication move has already been made.
                    if (civReturnCode != PIVAPIReturnCode.PIV_OK)
                        throw new PIVAPIException("Failed to succesfully execute CIVAPI Processor method 'MoveKeyAndAssociatedContent' for Digital Signature Key update",
                                                  civReturnCode);

                    // Reached only after both moves succeeded.
                    returnCode = CommonReturnCode.OK;

                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP ||
                         this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                    returnCode = CommonReturnCode.NOT_IMPLEMENTED;
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }

            return returnCode;
        }

        /// <summary>
        /// Deletes the one container or entry named by associationLabel. Middleware and PKCS#11 use
        /// the label as a name. For CIV the label must parse as the name of a CIVKeyType that lies,
        /// in enum order, between CIV_CL_DECIPHERMENT and CIV_CL_CDR_AUTH; anything outside that
        /// range returns NOT_RECOGNISED.
        /// </summary>
        protected override CommonReturnCode OnDeleteAssociatedAppletContentByAssociationLabel(string associationLabel, string userPin)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                // The label is required for every back end, because it names what to delete.
                if (string.IsNullOrWhiteSpace(associationLabel))
                    throw new CommonException("The associationLabel argument is invalid", CommonReturnCode.ARGUMENT);

                if (string.IsNullOrWhiteSpace(userPin))
                    throw new CommonException("The associationLabel argument is invalid",
                                              CommonReturnCode.ARGUMENT);

                if (this._processor.ReadOnly)
                {
                    LogManager.GetCurrentClassLogger().Warn("Active " + this._SCardDLLEntry.ProviderType.ToStringValue() +
                                                            " processor for the " + this._SCardInfo.CardSeriesString +
                                                            " Smart Card in " + _cardReaderAttribs.CardReaderName +
                                                            " is Read Only");
                    return CommonReturnCode.READ_ONLY;
                }

                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    // The middleware receives the PIN before the container name.
                    returnCode = (this._processor as ISCardMiddlewareProcessor).DeleteByKeyContainerName(_cardReaderAttribs.CardReaderName,
                                                                                                         userPin,
                                                                                                         associationLabel);
                    if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("Failed to successfully execute Middleware method 'DeleteByKeyContainerName'",
                                                  returnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                {
                    // Unlike the delete-all call, a PKCS#11 CKR_FILE_NOT_FOUND here is a failure.
                    PKCS11ReturnCode p11ReturnCode = (this._processor as IAGSCardP11Wrapper).DeleteAssociatedCardContentEntry(associationLabel, userPin);
                    if (p11ReturnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("Failed to successfully execute PKCS#11 CSP method 'DeleteAssociatedCardContentEntry'",
                                                  p11ReturnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    CIVKeyType civKeyType = default(CIVKeyType);
                    // The label has to be the enum member's name, such as "CIV_CL_PIV_SIG";
                    // display text is not accepted.
                    civKeyType = associationLabel.ToEnum<CIVKeyType>();
                    // Both ends of the range are inclusive, so the two named slots themselves are
                    // accepted.
                    if ((civKeyType > CIVKeyType.CIV_CL_CDR_AUTH) || (civKeyType < CIVKeyType.CIV_CL_DECIPHERMENT))
                        throw new CommonException("Can not determin the CIV Key Type from the supplied association label",
                                                  CommonReturnCode.NOT_RECOGNISED);

                    // The PIN is converted to ASCII bytes, whereas the middleware and PKCS#11
                    // branches pass it as a string.
                    PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).DeleteKeyAndAssociatedContent(_cardReaderAttribs.CardReaderName,
                                                                                                                                 Encoding.ASCII.GetBytes(userPin),
                                                                                                                                 civKeyType);
                    if (civReturnCode != PIVAPIReturnCode.PIV_OK)
                        throw new PIVAPIException("Failed to successfully execute PIVAPI CSP method 'DeleteAllCardContent'",
                                                  civReturnCode);
                }
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }

            return returnCode;
        }

        /// <summary>
        /// Returns the raw certificate bytes and the subject string for the content named by
        /// associationLabel. Middleware passes a NOT_FOUND through with whatever its processor
        /// wrote. CIV turns a missing object into NOT_FOUND with no subject. PKCS#11 treats any
        /// code other than CKR_OK as a failure. For PKCS#11 and CIV the subject is read by parsing
        /// the bytes with X509Certificate2.
        /// </summary>
        protected override CommonReturnCode OnGetCertificateByAssociationLabel(string associationLabel,
                                                                          out byte[] outCertificateData,
                                                                          out string outSubjectBuffer)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            byte[] certData = null;
            string subject = null;

            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                if (string.IsNullOrWhiteSpace(associationLabel))
                    throw new CommonException("The associationLabel argument is invalid",
                                              CommonReturnCode.ARGUMENT);

                // Only this overload passes the fixed "0000" third argument; the middleware fills
                // both the bytes and the subject.
                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    returnCode = (this._processor as ISCardMiddlewareProcessor).GetCertificateByKeyContainerName(_cardReaderAttribs.CardReaderName,
                                                                                                                 associationLabel,
                                                                                                                 "0000",
                                                                                                                 out certData,
                                                                                                                 out subject);
                    // NOT_FOUND is let through here, so it reaches the caller without an error
                    // being logged.
                    if (returnCode != CommonReturnCode.OK && returnCode != CommonReturnCode.NOT_FOUND)
                        throw new CommonException("Failed to successfully execute Middleware method 'GetCertificateByKeyContainerName'",
                                                  returnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                {
                    // The wrapper returns only the bytes, so the subject has to be read from the
                    // parsed certificate.
                    PKCS11ReturnCode p11ReturnCode = (this._processor as IAGSCardP11Wrapper).GetX509CertificateByAssociationLabel(associationLabel, out certData);
                    if (p11ReturnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("Failed to successfully execute PKCS#11 CSP method 'GetX509CertificateByAssociationLabel'",
                                                  p11ReturnCode);

                    // Parsing throws CryptographicException for malformed bytes, and the catch
                    // then clears both outputs and returns FAIL.
                    X509Certificate2 certTmp = new X509Certificate2(certData);
                    subject = certTmp.Subject;
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    // Uses the same inclusive label range as the delete-by-label method.
                    CIVKeyType civKeyType = default(CIVKeyType);
                    civKeyType = associationLabel.ToEnum<CIVKeyType>();
                    if ((civKeyType > CIVKeyType.CIV_CL_CDR_AUTH) || (civKeyType < CIVKeyType.CIV_CL_DECIPHERMENT))
                        throw new CommonException("Can not determin the CIV Key Type from the supplied association label",
                                                  CommonReturnCode.NOT_RECOGNISED);

                    PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).GetX509Certificate(_cardReaderAttribs.CardReaderName,
                                                                                                                       civKeyType,
                                                                                                                       out certData);
                    // A missing object is expected, and is reported below as NOT_FOUND instead of
                    // as an exception.
                    if (civReturnCode != PIVAPIReturnCode.PIV_OK && civReturnCode != PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                        throw new PIVAPIException("Failed to successfully execute CIVAPI Processor method 'GetX509CertificateByAssociationLabel'",
                                                  civReturnCode);

                    if (civReturnCode == PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                        returnCode = CommonReturnCode.NOT_FOUND;
                    else
                    {
                        // Parsed only when an object was returned, so a NOT_FOUND result never
                        // builds a certificate.
                        X509Certificate2 certTmp = new X509Certificate2(certData);
                        subject = certTmp.Subject;
                    }
                }
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                certData = null;
                subject = null;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }
            finally
            {
                outCertificateData = certData;
                outSubjectBuffer = subject;
            }

            return returnCode;
        }

        /// <summary>
        /// Variant for raw bytes, with no subject parsing. Here a middleware NOT_FOUND counts as a
        /// failure: the exception carries NOT_FOUND as its code, so the caller still gets
        /// NOT_FOUND, but an error is logged. CIV returns NOT_FOUND without logging.
        /// </summary>
        protected override CommonReturnCode OnGetCertificateByAssociationLabel(string associationLabel,
                                                                          out byte[] outCertificateData)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            byte[] certData = null;
            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                if (string.IsNullOrWhiteSpace(associationLabel))
                    throw new CommonException("The associationLabel argument is invalid",
                                              CommonReturnCode.ARGUMENT);

                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    // This middleware overload returns only the bytes; any code other than OK is
                    // thrown.
                    returnCode = (this._processor as ISCardMiddlewareProcessor).GetCertificateByKeyContainerName(_cardReaderAttribs.CardReaderName,
                                                                                                                associationLabel,
                                                                                                                out certData);
                    if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("Failed to successfully execute Middleware method 'GetCertificateByKeyContainerName'",
                                                  returnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                {
                    // The PKCS#11 bytes are returned unparsed, so malformed data is not detected
                    // here.
                    PKCS11ReturnCode p11ReturnCode = (this._processor as IAGSCardP11Wrapper).GetX509CertificateByAssociationLabel(associationLabel,
                                                                                                                                  out certData);
                    if (p11ReturnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("Failed to successfully execute PKCS#11 CSP method 'GetX509CertificateByAssociationLabel'",
                                                  p11ReturnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    CIVKeyType civKeyType = default(CIVKeyType);
                    civKeyType = associationLabel.ToEnum<CIVKeyType>();
                    if ((civKeyType > CIVKeyType.CIV_CL_CDR_AUTH) || (civKeyType < CIVKeyType.CIV_CL_DECIPHERMENT))
                        throw new CommonException("Can not determin the CIV Key Type from the supplied association label",
                                                  CommonReturnCode.NOT_RECOGNISED);

                    PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).GetX509Certificate(_cardReaderAttribs.CardReaderName,
                                                                                                                       civKeyType,
                                                                                                                       out certData);
                    // The else branch after the throw only runs for PIV_OK or
                    // PIV_OBJECT_NOT_FOUND, and only the latter changes returnCode.
                    if (civReturnCode != PIVAPIReturnCode.PIV_OK && civReturnCode != PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                        throw new PIVAPIException("Failed to successfully execute CIVAPI Processor method 'GetX509CertificateByAssociationLabel'",
                                                  civReturnCode);
                    else if (civReturnCode == PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                        returnCode = CommonReturnCode.NOT_FOUND;
                }
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                certData = null;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }
            finally
            {
                outCertificateData = certData;
            }

            return returnCode;
        }

        /// <summary>
        /// Builds an X509Certificate2 from the raw-bytes variant. Any non-OK result, NOT_FOUND
        /// included, is thrown again as a CommonException carrying the same code, so the caller
        /// receives that code and a null certificate.
        /// </summary>
        protected override CommonReturnCode OnGetCertificateByAssociationLabel(string associationLabel,
                                                                          out X509Certificate2 outCertificate)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            byte[] certData = null;
            X509Certificate2 cert = null;
            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                if (string.IsNullOrWhiteSpace(associationLabel))
                    throw new CommonException("The associationLabel argument is invalid",
                                              CommonReturnCode.ARGUMENT);

                // This delegation makes the rules of the raw-bytes variant, including its label
                // range for CIV, apply here too.
                returnCode = this.OnGetCertificateByAssociationLabel(associationLabel, out certData);
                if (returnCode != CommonReturnCode.OK)
                    throw new CommonException("OnGetCertificateByAssociationLabel(RAW) failed", returnCode);

                // A null or malformed array makes the constructor throw, and ExceptionHandler then
                // returns FAIL.
                cert = new X509Certificate2(certData);
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }
            finally
            {
                outCertificate = cert;
            }

            return returnCode;
        }

        /// <summary>
        /// Finds the card holder authentication certificate, choosing the method by card category
        /// and back end. LEGACY cards first look for a container whose name contains 'spine_auth'
        /// and read it through middleware or PKCS#11. ALL_3_0 middleware cards of series 9 or 10
        /// search their key container names for 'PIV AUTHENTICATION'. CIV reads the PIV
        /// authentication slot, and every other combination returns NOT_IMPLEMENTED.
        /// </summary>
        protected override CommonReturnCode OnGetCardHolderAuthenticationCertificate(out byte[] outCertificateData)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            string keyContainer = string.Empty;
            byte[] certData = null;

            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                // Only LEGACY cards need the name search. A LEGACY card on CIV gets
                // NOT_IMPLEMENTED from FindLegacyKeyContainer, and that code is thrown.
                if (this._SCardInfo.Category == SCardCategory.LEGACY)
                {
                    returnCode = this.FindLegacyKeyContainer(_SCardDLLEntry.ProviderType,
                                                             CMSCertificateType.CMS_CERT_TYPE_CARD_HOLDER,
                                                             out keyContainer);
                    // An empty card or no matching container is not an error. The code stays
                    // NOTHING_ENUMERATED or NOT_FOUND, the dispatch below is skipped, and the
                    // method returns that code with null data.
                    if (returnCode != CommonReturnCode.OK)
                    {
                        if (returnCode != CommonReturnCode.NOTHING_ENUMERATED && returnCode != CommonReturnCode.NOT_FOUND)
                            throw new CommonException("FindLegacyMiddlewareKeyContainer failed",
                                                      returnCode);
                    }
                }

                // For cards that are not LEGACY, returnCode is still OK here, so they always go on
                // to the dispatch.
                if (returnCode == CommonReturnCode.OK)
                {
                    // The container found by the legacy search is read by name from the
                    // middleware.
                    if ((this._SCardInfo.Category == SCardCategory.LEGACY) && this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                    {
                        returnCode = (this._processor as ISCardMiddlewareProcessor).GetCertificateByKeyContainerName(_cardReaderAttribs.CardReaderName,
                                                                                                                    keyContainer,
                                                                                                                    out certData);
                        if (returnCode != CommonReturnCode.OK)
                            throw new CommonException("GetCertificateByKeyContainerName failed",
                                                      returnCode);
                    }
                    else if ((this._SCardInfo.Category == SCardCategory.LEGACY) && this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                    {
                        // The PKCS#11 code is converted to a common code before the check, so the
                        // exception carries the common value.
                        returnCode = PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode((this._processor as IAGSCardP11Wrapper).GetX509CertificateByAssociationLabel(keyContainer,
                                                                                                                                                                     out certData));
                        if (returnCode != CommonReturnCode.OK)
                            throw new CommonException("GetX509CertificateByAssociationLabel failed",
                                                      returnCode);
                    }
                    else if ((this._SCardInfo.Category == SCardCategory.ALL_3_0) &&
                              (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE) &&
                              (this._SCardInfo.CardSeries == 9 || this._SCardInfo.CardSeries == 10))
                    {
                        
                        // Here NOTHING_ENUMERATED is a failure and is thrown, unlike in
                        // OnEnumerateAssociatedAppletContent.
                        returnCode = (this._processor as ISCardMiddlewareProcessor).EnumerateKeyContainers(_cardReaderAttribs.CardReaderName,
                                                                                                            out List<string> outAssociationLabels);
                        if (returnCode != CommonReturnCode.OK)
                            throw new CommonException("EnumerateKeyContainers failed",
                                                      returnCode);

                        // Worked case: the labels "Digital Signature Key" and "PIV Authentication
                        // Key" are uppercased, and the second contains "PIV AUTHENTICATION" and
                        // becomes the container. List.Find returns null when nothing matches.
                        keyContainer = outAssociationLabels.Find(s => s.ToUpper().Contains("PIV AUTHENTICATION"));
                        // In this byte variant the lookup's code, NOT_FOUND included, is returned
                        // as it is, with no further check.
                        if (!string.IsNullOrWhiteSpace(keyContainer))
                            returnCode = (this._processor as ISCardMiddlewareProcessor).GetCertificateByKeyContainerName(_cardReaderAttribs.CardReaderName,
                                                                                                                          keyContainer,
                                                                                                                          out certData);
                        else
                            returnCode = CommonReturnCode.NOT_FOUND;
                    }
                    else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                    {
                        // CIV_CL_PIV_AAK is the slot read for the card holder authentication
                        // certificate.
                        PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).GetX509Certificate(_cardReaderAttribs.CardReaderName,
                                                                                                                           CIVKeyType.CIV_CL_PIV_AAK,
                                                                                                                           out certData);
                        if (civReturnCode != PIVAPIReturnCode.PIV_OK && civReturnCode != PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                            throw new PIVAPIException("GetX509Certificate failed",
                                                      civReturnCode);

                        // NOT_FOUND is returned with whatever the CIV call left in certData.
                        if (civReturnCode == PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                            returnCode = CommonReturnCode.NOT_FOUND;
                    }
                    else
                        throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
                }
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }
            finally
            {
                outCertificateData = certData;
            }

            return returnCode;
        }

        /// <summary>
        /// Applies the same selection rules as the byte variant, but returns an X509Certificate2.
        /// The middleware paths read a CertifcateContainer and take its certificate. For ALL_3_0
        /// cards a NOT_FOUND from that lookup is allowed and gives a null certificate, whereas the
        /// LEGACY middleware path treats any non-OK code as a failure.
        /// </summary>
        protected override CommonReturnCode OnGetCardHolderAuthenticationCertificate(out X509Certificate2 outCardHolderCertificate)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            string keyContainer = string.Empty;
            X509Certificate2 cert = null;
            CertifcateContainer certificateContainerObj = null;

            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                if (this._SCardInfo.Category == SCardCategory.LEGACY)
                {
                    returnCode = this.FindLegacyKeyContainer(_SCardDLLEntry.ProviderType,
                                                             CMSCertificateType.CMS_CERT_TYPE_CARD_HOLDER,
                                                             out keyContainer);
                    if (returnCode != CommonReturnCode.OK)
                    {
                        if(returnCode != CommonReturnCode.NOTHING_ENUMERATED && returnCode != CommonReturnCode.NOT_FOUND)
                            throw new CommonException("FindLegacyMiddlewareKeyContainer failed",
                                                      returnCode);
                    }
                }

                if (returnCode == CommonReturnCode.OK)
                {
                    if ((this._SCardInfo.Category == SCardCategory.LEGACY) && this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                    {
                        // This middleware overload returns a container object rather than bytes.
                        returnCode = (this._processor as ISCardMiddlewareProcessor).GetCertificateByKeyContainerName(_cardReaderAttribs.CardReaderName,
                                                                                                                    keyContainer,
                                                                                                                    out certificateContainerObj);
                        if (returnCode != CommonReturnCode.OK)
                            throw new CommonException("GetCertificateByKeyContainerName failed",
                                                      returnCode);

                        // Reached only with OK, and the certificate is taken from the container
                        // without a null check.
                        cert = certificateContainerObj.X509Certificate;
                    }
                    else if ((this._SCardInfo.Category == SCardCategory.LEGACY) && this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                    {
                        // The PKCS#11 overload fills an X509Certificate2 directly.
                        returnCode = PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode((this._processor as IAGSCardP11Wrapper).GetX509CertificateByAssociationLabel(keyContainer,
                                                                                                                                                                     out cert));
                        if (returnCode != CommonReturnCode.OK)
                            throw new CommonException("GetX509CertificateByAssociationLabel failed",
                                                      returnCode);
                    }
                    else if ((this._SCardInfo.Category == SCardCategory.ALL_3_0) &&
                             (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE) &&
                              (this._SCardInfo.CardSeries == 9 || this._SCardInfo.CardSeries == 10))
                    {

                        returnCode = (this._processor as ISCardMiddlewareProcessor).EnumerateKeyContainers(_cardReaderAttribs.CardReaderName,
                                                                                                            out List<string> outAssociationLabels);
                        if (returnCode != CommonReturnCode.OK)
                            throw new CommonException("EnumerateKeyContainers failed",
                                                      returnCode);

                        // The same case-insensitive 'PIV AUTHENTICATION' match as in the byte
                        // variant.
                        keyContainer = outAssociationLabels.Find(s => s.ToUpper().Contains("PIV AUTHENTICATION"));
                        if (!string.IsNullOrWhiteSpace(keyContainer))
                        {
                            returnCode = (this._processor as ISCardMiddlewareProcessor).GetCertificateByKeyContainerName(_cardReaderAttribs.CardReaderName,
                                                                                                                         keyContainer,
                                                                                                                         out certificateContainerObj);
                            if (returnCode != CommonReturnCode.OK && returnCode != CommonReturnCode.NOT_FOUND)
                                throw new CommonException("GetCertificateByKeyContainerName failed",
                                                          returnCode);

                            // The ?. operator keeps a NOT_FOUND lookup with no container from
                            // throwing; cert is then null and NOT_FOUND is returned.
                            cert = certificateContainerObj?.X509Certificate;
                        }
                        else
                        {
                            cert = null;
                            returnCode = CommonReturnCode.NOT_FOUND;
                        }
                    }
                    else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                    {
                        // The CIV processor builds the certificate object from the PIV
                        // authentication slot itself.
                        PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).GetX509Certificate(_cardReaderAttribs.CardReaderName,
                                                                                                                           CIVKeyType.CIV_CL_PIV_AAK,
                                                                                                                           out cert);
                        if (civReturnCode != PIVAPIReturnCode.PIV_OK && civReturnCode != PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                            throw new PIVAPIException("GetX509Certificate failed",
                                                      civReturnCode);

                        if (civReturnCode == PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                            returnCode = CommonReturnCode.NOT_FOUND;
                    }
                    else
                        throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
                }
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }
            finally
            {
                outCardHolderCertificate = cert;
            }

            return returnCode;
        }

        /// <summary>
        /// Finds the digital signature certificate, using the same structure as the card holder
        /// lookups. LEGACY cards pass the card encryption type to FindLegacyKeyContainer, which
        /// matches container names containing 'spine_ccca'. ALL_3_0 middleware cards of series 9 or
        /// 10 match 'DIGITAL SIGNATURE', and CIV reads the PIV signature slot.
        /// </summary>
        protected override CommonReturnCode OnGetDigitalSigningCertificate(out byte[] outCertificateData)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            string keyContainer = string.Empty;
            byte[] certData = null;

            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                if (this._SCardInfo.Category == SCardCategory.LEGACY)
                {
                    // With CMS_CERT_TYPE_CARD_ENCRYPTION the legacy search takes the first
                    // container whose lowercased name contains 'spine_ccca'.
                    returnCode = this.FindLegacyKeyContainer(_SCardDLLEntry.ProviderType,
                                                             CMSCertificateType.CMS_CERT_TYPE_CARD_ENCRYPTION,
                                                             out keyContainer);
                    if (returnCode != CommonReturnCode.OK)
                    {
                        if (returnCode != CommonReturnCode.NOTHING_ENUMERATED && returnCode != CommonReturnCode.NOT_FOUND)
                            throw new CommonException("FindLegacyMiddlewareKeyContainer failed",
                                                      returnCode);
                    }
                }

                if (returnCode == CommonReturnCode.OK)
                {
                    if ((this._SCardInfo.Category == SCardCategory.LEGACY) && this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                    {
                        returnCode = (this._processor as ISCardMiddlewareProcessor).GetCertificateByKeyContainerName(_cardReaderAttribs.CardReaderName,
                                                                                                                    keyContainer,
                                                                                                                    out certData);
                        if (returnCode != CommonReturnCode.OK)
                            throw new CommonException("GetCertificateByKeyContainerName failed",
                                                      returnCode);
                    }
                    else if ((this._SCardInfo.Category == SCardCategory.LEGACY) && this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                    {
                        returnCode = PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode((this._processor as IAGSCardP11Wrapper).GetX509CertificateByAssociationLabel(keyContainer,
                                                                                                                                                                     out certData));
                        if (returnCode != CommonReturnCode.OK)
                            throw new CommonException("GetX509CertificateByAssociationLabel failed",
                                                      returnCode);
                    }
                    else if ((this._SCardInfo.Category == SCardCategory.ALL_3_0) &&
                             (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE) &&
                              (this._SCardInfo.CardSeries == 9 || this._SCardInfo.CardSeries == 10))
                    {

                        returnCode = (this._processor as ISCardMiddlewareProcessor).EnumerateKeyContainers(_cardReaderAttribs.CardReaderName,
                                                                                                            out List<string> outAssociationLabels);
                        if (returnCode != CommonReturnCode.OK)
                            throw new CommonException("EnumerateKeyContainers failed",
                                                      returnCode);

                        // Worked case: among "PIV Authentication" and "Digital Signature", only
                        // the second uppercases to contain "DIGITAL SIGNATURE".
                        keyContainer = outAssociationLabels.Find(s => s.ToUpper().Contains("DIGITAL SIGNATURE"));
                        if (!string.IsNullOrWhiteSpace(keyContainer))
                        {
                            returnCode = (this._processor as ISCardMiddlewareProcessor).GetCertificateByKeyContainerName(_cardReaderAttribs.CardReaderName,
                                                                                                                          keyContainer,
                                                                                                                          out certData);
                            // In this variant a lookup failure other than NOT_FOUND is thrown,
                            // whereas the card holder byte variant returns the code without
                            // checking it.
                            if (returnCode != CommonReturnCode.OK && returnCode != CommonReturnCode.NOT_FOUND)
                                throw new CommonException("GetCertificateByKeyContainerName failed",
                                                          returnCode);
                        }
                        else
                        {
                            certData = null;
                            returnCode = CommonReturnCode.NOT_FOUND;
                        }
                    }
                    else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                    {
                        // CIV_CL_PIV_SIG is the slot read for the signing certificate.
                        PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).GetX509Certificate(_cardReaderAttribs.CardReaderName,
                                                                                                                       CIVKeyType.CIV_CL_PIV_SIG,
                                                                                                                       out certData);
                        if (civReturnCode != PIVAPIReturnCode.PIV_OK && civReturnCode != PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                            throw new PIVAPIException("GetX509Certificate failed",
                                                      civReturnCode);

                        if (civReturnCode == PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                            returnCode = CommonReturnCode.NOT_FOUND;
                            
                    }
                    else
                        throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
                }
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }
            finally
            {
                outCertificateData = certData;
            }

            return returnCode;
        }

        /// <summary>
        /// The X509Certificate2 form of the signing lookup, following the same category and back
        /// end rules as the byte variant.
        /// </summary>
        protected override CommonReturnCode OnGetDigitalSigningCertificate(out X509Certificate2 outSigningCertificate)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            string keyContainer = string.Empty;
            X509Certificate2 cert = null;
            CertifcateContainer certificateContainerObj = null;

            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                if (this._SCardInfo.Category == SCardCategory.LEGACY)
                {
                    // The same legacy search as the byte variant, matching 'spine_ccca'.
                    returnCode = this.FindLegacyKeyContainer(_SCardDLLEntry.ProviderType,
                                                             CMSCertificateType.CMS_CERT_TYPE_CARD_ENCRYPTION,
                                                             out keyContainer);
                    if (returnCode != CommonReturnCode.OK)
                    {
                        if (returnCode != CommonReturnCode.NOTHING_ENUMERATED && returnCode != CommonReturnCode.NOT_FOUND)
                            throw new CommonException("FindLegacyMiddlewareKeyContainer failed",
                                                      returnCode);
                    }
                }

                if (returnCode == CommonReturnCode.OK)
                {
                    if ((this._SCardInfo.Category == SCardCategory.LEGACY) && this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                    {
                        returnCode = (this._processor as ISCardMiddlewareProcessor).GetCertificateByKeyContainerName(_cardReaderAttribs.CardReaderName,
                                                                                                                    keyContainer,
                                                                                                                    out certificateContainerObj);
                        if (returnCode != CommonReturnCode.OK)
                            throw new CommonException("GetCertificateByKeyContainerName failed",
                                                      returnCode);

                        cert = certificateContainerObj.X509Certificate;
                    }
                    else if ((this._SCardInfo.Category == SCardCategory.LEGACY) && this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                    {
                        returnCode = PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode((this._processor as IAGSCardP11Wrapper).GetX509CertificateByAssociationLabel(keyContainer,
                                                                                                                                                                     out cert));
                        if (returnCode != CommonReturnCode.OK)
                            throw new CommonException("GetX509CertificateByAssociationLabel failed",
                                                      returnCode);
                    }
                    else if ((this._SCardInfo.Category == SCardCategory.ALL_3_0) &&
                             (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE) &&
                              (this._SCardInfo.CardSeries == 9 || this._SCardInfo.CardSeries == 10))
                    {

                        returnCode = (this._processor as ISCardMiddlewareProcessor).EnumerateKeyContainers(_cardReaderAttribs.CardReaderName,
                                                                                                            out List<string> outAssociationLabels);
                        if (returnCode != CommonReturnCode.OK)
                            throw new CommonException("EnumerateKeyContainers failed",
                                                      returnCode);

                        // The same case-insensitive 'DIGITAL SIGNATURE' match as the byte variant.
                        keyContainer = outAssociationLabels.Find(s => s.ToUpper().Contains("DIGITAL SIGNATURE"));
                        if (!string.IsNullOrWhiteSpace(keyContainer))
                        {
                            returnCode = (this._processor as ISCardMiddlewareProcessor).GetCertificateByKeyContainerName(_cardReaderAttribs.CardReaderName,
                                                                                                                         keyContainer,
                                                                                                                         out certificateContainerObj);
                            if (returnCode != CommonReturnCode.OK && returnCode != CommonReturnCode.NOT_FOUND)
                                throw new CommonException("GetCertificateByKeyContainerName failed",
                                                          returnCode);

                            // A NOT_FOUND that left no container gives a null certificate rather
                            // than an exception.
                            cert = certificateContainerObj?.X509Certificate;
                        }
                        else
                        {
                            cert = null;
                            returnCode = CommonReturnCode.NOT_FOUND;
                        }
                    }
                    else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                    {
                        // The CIV processor builds the certificate object from the signature slot.
                        PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).GetX509Certificate(_cardReaderAttribs.CardReaderName,
                                                                                                                           CIVKeyType.CIV_CL_PIV_SIG,
                                                                                                                           out cert);
                        if (civReturnCode != PIVAPIReturnCode.PIV_OK && civReturnCode != PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                            throw new PIVAPIException("GetX509Certificate failed",
                                                      civReturnCode);

                        if (civReturnCode == PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                            returnCode = CommonReturnCode.NOT_FOUND;
                    }
                    else
                        throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
                }
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }
            finally
            {
                outSigningCertificate = cert;
            }

            return returnCode;
        }

        /// <summary>
        /// Returns the key-management certificate. Only two cases are served: ALL_3_0 middleware
        /// cards of series 9 or 10, matched on 'KEY MANAGEMENT', and CIV cards, read from the
        /// encryption management slot. Every other combination, LEGACY cards included, returns
        /// NOT_IMPLEMENTED with a warning.
        /// </summary>
        protected override CommonReturnCode OnGetCardEncryptionCertificate(out byte[] outCertificateData)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            byte[] certData = null;
            try
            {
                // The category, provider and series tests must all hold, so an ALL_3_0 middleware
                // card of series 8 falls through to the final else.
                if ((this._SCardInfo.Category == SCardCategory.ALL_3_0) &&
                    (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE) &&
                    (this._SCardInfo.CardSeries == 9 || this._SCardInfo.CardSeries == 10))
                {
                    returnCode = (this._processor as ISCardMiddlewareProcessor).EnumerateKeyContainers(_cardReaderAttribs.CardReaderName,
                                                                                                       out List<string> outAssociationLabels);
                    if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("EnumerateKeyContainers failed",
                                                  returnCode);

                    // Only the label side is uppercased, and the search text is already uppercase,
                    // so "Key Management Key" matches.
                    string keyContainer = outAssociationLabels.Find(s => s.ToUpper().Contains("KEY MANAGEMENT"));
                    if (!string.IsNullOrWhiteSpace(keyContainer))
                    {
                        returnCode = (this._processor as ISCardMiddlewareProcessor).GetCertificateByKeyContainerName(_cardReaderAttribs.CardReaderName,
                                                                                                                    keyContainer,
                                                                                                                    out certData);
                        // NOT_FOUND from the lookup is returned to the caller, and any other
                        // non-OK code is thrown.
                        if (returnCode != CommonReturnCode.OK && returnCode != CommonReturnCode.NOT_FOUND)
                            throw new CommonException("EnumerateKeyContainers failed",
                                                      returnCode);
                    }
                    else
                    {
                        certData = null;
                        returnCode = CommonReturnCode.NOT_FOUND;
                    }
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    // CIV_CL_ENC_MGMT is the slot read for the encryption certificate.
                    PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).GetX509Certificate(_cardReaderAttribs.CardReaderName,
                                                                                                                       CIVKeyType.CIV_CL_ENC_MGMT,
                                                                                                                       out certData);
                    if (civReturnCode != PIVAPIReturnCode.PIV_OK && civReturnCode != PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                        throw new PIVAPIException("GetX509Certificate failed",
                                                  civReturnCode);

                    if (civReturnCode == PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                        returnCode = CommonReturnCode.NOT_FOUND;
                }
                else
                {
                    // Reached by LEGACY cards, by PKCS#11 processors, and by middleware cards that
                    // are not ALL_3_0 series 9 or 10.
                    LogManager.GetCurrentClassLogger().Warn("Card Encryption Certificates are only supported by CIV API Processors currently");
                    returnCode = CommonReturnCode.NOT_IMPLEMENTED;
                }
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }
            finally
            {
                outCertificateData = certData;
            }

            return returnCode;
        }

        /// <summary>
        /// The X509Certificate2 form of the card encryption lookup, serving the same two cases as
        /// the byte variant.
        /// </summary>
        protected override CommonReturnCode OnGetCardEncryptionCertificate(out X509Certificate2 outCardEncryptionCertificate)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            X509Certificate2 cert = null;
            try
            {
                if ((this._SCardInfo.Category == SCardCategory.ALL_3_0) &&
                    (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE) &&
                    (this._SCardInfo.CardSeries == 9 || this._SCardInfo.CardSeries == 10))
                {
                    // Declared inside the branch, because only the middleware path reads a
                    // container.
                    CertifcateContainer certificateContainerObj = null;
                    returnCode = (this._processor as ISCardMiddlewareProcessor).EnumerateKeyContainers(_cardReaderAttribs.CardReaderName,
                                                                                                       out List<string> outAssociationLabels);
                    if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("EnumerateKeyContainers failed",
                                                  returnCode);

                    // The same case-insensitive 'KEY MANAGEMENT' match as the byte variant.
                    string keyContainer = outAssociationLabels.Find(s => s.ToUpper().Contains("KEY MANAGEMENT"));
                    if (!string.IsNullOrWhiteSpace(keyContainer))
                    {
                        returnCode = (this._processor as ISCardMiddlewareProcessor).GetCertificateByKeyContainerName(_cardReaderAttribs.CardReaderName,
                                                                                                                    keyContainer,
                                                                                                                    out certificateContainerObj);
                        if (returnCode != CommonReturnCode.OK && returnCode != CommonReturnCode.NOT_FOUND)
                            throw new CommonException("GetCertificateByKeyContainerName failed",
                                                      returnCode);

                        // The ?. operator turns a NOT_FOUND that left no container into a null
                        // certificate.
                        cert = certificateContainerObj?.X509Certificate;
                    }
                    else
                    {
                        cert = null;
                        returnCode = CommonReturnCode.NOT_FOUND;
                    }
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    // The CIV processor builds the certificate object from the encryption
                    // management slot.
                    PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).GetX509Certificate(_cardReaderAttribs.CardReaderName,
                                                                                                                       CIVKeyType.CIV_CL_ENC_MGMT,
                                                                                                                       out cert);
                    if (civReturnCode != PIVAPIReturnCode.PIV_OK && civReturnCode != PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                        throw new PIVAPIException("GetX509Certificate failed",
                                                  civReturnCode);

                    if (civReturnCode == PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                        returnCode = CommonReturnCode.NOT_FOUND;
                }
                else
                {
                    LogManager.GetCurrentClassLogger().Warn("Card Encryption Certificates are only supported by CIV API Processors currently");
                    returnCode = CommonReturnCode.NOT_IMPLEMENTED;
                }
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }
            finally
            {
                outCardEncryptionCertificate = cert;
            }

            return returnCode;
        }

        /// <summary>
        /// Returns the card authentication certificate under the same rules as the card encryption
        /// lookup. ALL_3_0 series 9 or 10 middleware cards match 'CARD AUTHENTICATION', CIV reads
        /// CIV_CL_CDR_AUTH, and every other combination returns NOT_IMPLEMENTED.
        /// </summary>
        protected override CommonReturnCode OnGetCardAuthenticationCertificate(out byte[] outCertificateData)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            byte[] certData = null;
            try
            {
                if ((this._SCardInfo.Category == SCardCategory.ALL_3_0) &&
                    (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE) &&
                    (this._SCardInfo.CardSeries == 9 || this._SCardInfo.CardSeries == 10))
                {
                    returnCode = (this._processor as ISCardMiddlewareProcessor).EnumerateKeyContainers(_cardReaderAttribs.CardReaderName,
                                                                                                       out List<string> outAssociationLabels);
                    if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("EnumerateKeyContainers failed",
                                                  returnCode);

                    // Worked case: a label "PIV Authentication" does not contain "CARD
                    // AUTHENTICATION", so only the card authentication container is chosen,
                    // although both labels mention authentication.
                    string keyContainer = outAssociationLabels.Find(s => s.ToUpper().Contains("CARD AUTHENTICATION"));
                    if (!string.IsNullOrWhiteSpace(keyContainer))
                    {
                        returnCode = (this._processor as ISCardMiddlewareProcessor).GetCertificateByKeyContainerName(_cardReaderAttribs.CardReaderName,
                                                                                                                    keyContainer,
                                                                                                                    out certData);
                        if (returnCode != CommonReturnCode.OK && returnCode != CommonReturnCode.NOT_FOUND)
                            throw new CommonException("EnumerateKeyContainers failed",
                                                      returnCode);
                    }
                    else
                    {
                        certData = null;
                        returnCode = CommonReturnCode.NOT_FOUND;
                    }
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    // CIV_CL_CDR_AUTH is the slot read for the card authentication certificate.
                    PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).GetX509Certificate(_cardReaderAttribs.CardReaderName,
                                                                                                                       CIVKeyType.CIV_CL_CDR_AUTH,
                                                                                                                       out certData);
                    if (civReturnCode != PIVAPIReturnCode.PIV_OK && civReturnCode != PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                        throw new PIVAPIException("GetX509Certificate failed",
                                                  civReturnCode);

                    if (civReturnCode == PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                        returnCode = CommonReturnCode.NOT_FOUND;
                }
                else
                {
                    // Logged as a warning with no exception, so no error log entry is written on
                    // this path.
                    LogManager.GetCurrentClassLogger().Warn("Card Authentication Certificates are only supported by CIV API Processors currently");
                    returnCode = CommonReturnCode.NOT_IMPLEMENTED;
                }
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }
            finally
            {
                outCertificateData = certData;
            }

            return returnCode;
        }

        /// <summary>
        /// The X509Certificate2 form of the card authentication lookup, serving the same two cases
        /// as the byte variant.
        /// </summary>
        protected override CommonReturnCode OnGetCardAuthenticationCertificate(out X509Certificate2 outCardAuthenticationCertificate)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            X509Certificate2 cert = null;
            try
            {
                if ((this._SCardInfo.Category == SCardCategory.ALL_3_0) &&
                    (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE) &&
                    (this._SCardInfo.CardSeries == 9 || this._SCardInfo.CardSeries == 10))
                {
                    CertifcateContainer certificateContainerObj = null;
                    returnCode = (this._processor as ISCardMiddlewareProcessor).EnumerateKeyContainers(_cardReaderAttribs.CardReaderName,
                                                                                                       out List<string> outAssociationLabels);
                    if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("EnumerateKeyContainers failed",
                                                  returnCode);

                    // The same 'CARD AUTHENTICATION' match as the byte variant.
                    string keyContainer = outAssociationLabels.Find(s => s.ToUpper().Contains("CARD AUTHENTICATION"));
                    if (!string.IsNullOrWhiteSpace(keyContainer))
                    {
                        returnCode = (this._processor as ISCardMiddlewareProcessor).GetCertificateByKeyContainerName(_cardReaderAttribs.CardReaderName,
                                                                                                                    keyContainer,
                                                                                                                    out certificateContainerObj);
                        if (returnCode != CommonReturnCode.OK && returnCode != CommonReturnCode.NOT_FOUND)
                            throw new CommonException("GetCertificateByKeyContainerName failed",
                                                      returnCode);

                        cert = certificateContainerObj?.X509Certificate;
                    }
                    else
                    {
                        cert = null;
                        returnCode = CommonReturnCode.NOT_FOUND;
                    }
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    // The CIV processor builds the certificate object from the card authentication
                    // slot.
                    PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).GetX509Certificate(_cardReaderAttribs.CardReaderName,
                                                                                                                       CIVKeyType.CIV_CL_CDR_AUTH,
                                                                                                                       out cert);
                    if (civReturnCode != PIVAPIReturnCode.PIV_OK && civReturnCode != PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                        throw new PIVAPIException("GetX509Certificate failed",
                                                  civReturnCode);

                    if (civReturnCode == PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND)
                        returnCode = CommonReturnCode.NOT_FOUND;
                }
                else
                {
                    LogManager.GetCurrentClassLogger().Warn("Card Authentication Certificates are only supported by CIV API Processors currently");
                    returnCode = CommonReturnCode.NOT_IMPLEMENTED;
                }
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }
            finally
            {
                outCardAuthenticationCertificate = cert;
            }

            return returnCode;
        }

        /// <summary>
        /// Checks a user or admin PIN and reports the remaining tries in retries. PKCS#11 treats a
        /// wrong or locked PIN as a normal result: CKR_PIN_INCORRECT and CKR_PIN_LOCKED are
        /// converted to common codes and no error is logged. Middleware and CIV report those cases
        /// as failures through the exception path. Any retries value already written by a back end
        /// is kept on that path.
        /// </summary>
        protected override CommonReturnCode OnValidateSmartCardPin(SmartCardUserType userType,
                                                                   string pinNumber,
                                                                   ref int retries)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            try
            {
                // Set before any check, so retries stays -1 if validation stops before a back end
                // writes it.
                retries = -1;
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                // The enum's zero value is refused with ARGUMENT.
                if (userType == default(SmartCardUserType))
                    throw new CommonException("The associationLabel argument is invalid", CommonReturnCode.ARGUMENT);

                if (string.IsNullOrWhiteSpace(pinNumber))
                    throw new CommonException("The pinNumber argument is invalid", CommonReturnCode.ARGUMENT);

                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    returnCode = (this._processor as ISCardMiddlewareProcessor).ValidateSmartCardPin(_cardReaderAttribs.CardReaderName,
                                                                                                     userType,
                                                                                                     pinNumber,
                                                                                                     ref retries);
                    if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("Failed to successfully execute Middleware method 'ValidateSmartCardPin'",
                                                  returnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                {
                    // ADMIN logs in as the PKCS#11 security officer, CKU_SO; every other user type
                    // logs in as CKU_USER.
                    PKCS11ReturnCode p11ReturnCode = (this._processor as IAGSCardP11Wrapper).VerifySmartCardPin(userType == SmartCardUserType.ADMIN ? CK_USER_TYPE.CKU_SO : CK_USER_TYPE.CKU_USER,
                                                                                                                pinNumber,
                                                                                                                ref retries);
                    // Three outcomes count as normal here; any other code is thrown and mapped.
                    if (p11ReturnCode != PKCS11ReturnCode.CKR_OK &&
                        p11ReturnCode != PKCS11ReturnCode.CKR_PIN_INCORRECT &&
                        p11ReturnCode != PKCS11ReturnCode.CKR_PIN_LOCKED)
                        throw new PKCS11Exception("Failed to successfully execute PKCS#11 CSP method 'VerifySmartCardPin'",
                                                  p11ReturnCode);
                    // A wrong or locked PIN therefore reaches the caller as its mapped common code
                    // together with the wrapper's retries count, and no error is logged.
                    returnCode = PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode(p11ReturnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    PIVAPIReturnCode civReturnCode = PIVAPIReturnCode.PIV_OK;
                    // A user type that is neither ADMIN nor USER makes no CIV call, so OK is
                    // returned and retries stays -1.
                    if (userType == SmartCardUserType.ADMIN)
                    {
                        // The whitelist format count is received but not used.
                        int whitelistFormatCount = 0;
                        civReturnCode = (this._processor as ICIVAPISmartCardProcessor).VerifyAdminPin(_cardReaderAttribs.CardReaderName,
                                                                                                      Encoding.ASCII.GetBytes(pinNumber),
                                                                                                      out retries,
                                                                                                      out whitelistFormatCount);
                        if (civReturnCode != PIVAPIReturnCode.PIV_OK)
                            throw new PIVAPIException("Failed to successfully execute CIVAPI method 'VerifyAdminPin'",
                                                      civReturnCode);
                    }
                    else if (userType == SmartCardUserType.USER)
                    {
                        int whitelistFormatCount = 0;
                        // The user PIN check mirrors the admin one, sending the PIN as ASCII bytes
                        // and taking the remaining tries through retries.
                        civReturnCode = (this._processor as ICIVAPISmartCardProcessor).VerifyUserPin(_cardReaderAttribs.CardReaderName,
                                                                                                     Encoding.ASCII.GetBytes(pinNumber),
                                                                                                     out retries,
                                                                                                     out whitelistFormatCount);
                        if (civReturnCode != PIVAPIReturnCode.PIV_OK)
                            throw new PIVAPIException("Failed to successfully execute CIVAPI method 'VerifyUserPin'",
                                                      civReturnCode);
                    }
                }
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }

            return returnCode;
        }

        /// <summary>
        /// Changes the user PIN after the empty-argument and read-only checks. CIV receives both
        /// PINs as ASCII bytes, while middleware and PKCS#11 take strings. Any non-OK native code
        /// is returned as a mapped common code.
        /// </summary>
        protected override CommonReturnCode OnChangeUserPin(string currentPin, string newPin)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                if (string.IsNullOrWhiteSpace(currentPin))
                    throw new CommonException("The currentPin argument is invalid", CommonReturnCode.ARGUMENT);

                if (string.IsNullOrWhiteSpace(newPin))
                    throw new CommonException("The newPin argument is invalid", CommonReturnCode.ARGUMENT);

                // A read-only processor returns READ_ONLY before any PIN is sent to the card.
                if (this._processor.ReadOnly)
                {
                    LogManager.GetCurrentClassLogger().Warn("Active " + this._SCardDLLEntry.ProviderType.ToStringValue() +
                                                            " processor for the " + this._SCardInfo.CardSeriesString +
                                                            " Smart Card in " + _cardReaderAttribs.CardReaderName +
                                                            " is Read Only");
                    return CommonReturnCode.READ_ONLY;
                }

                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    // The current PIN is passed before the new one, in the same order as the
                    // arguments.
                    returnCode = (this._processor as ISCardMiddlewareProcessor).ChangeSmartCardUserPin(_cardReaderAttribs.CardReaderName,
                                                                                                       currentPin,
                                                                                                       newPin);
                    if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("Failed to successfully execute Middleware method 'ChangeSmartCardUserPin'",
                                                  returnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                {
                    PKCS11ReturnCode p11ReturnCode = (this._processor as IAGSCardP11Wrapper).ChangeSmartCardUserPin(currentPin, newPin);
                    if (p11ReturnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("Failed to successfully execute PKCS#11 CSP Processor method 'ChangeSmartCardUserPin'",
                                                  p11ReturnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    // Both PINs are encoded separately with Encoding.ASCII.
                    PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).ChangeUserPin(_cardReaderAttribs.CardReaderName,
                                                                                                                  Encoding.ASCII.GetBytes(currentPin),
                                                                                                                  Encoding.ASCII.GetBytes(newPin));
                    if (civReturnCode != PIVAPIReturnCode.PIV_OK)
                        throw new PIVAPIException("Failed to successfully execute PKCS#11 CSP Processor method 'ChangeUserPin'",
                                                  civReturnCode);
                }
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }

            return returnCode;
        }

        /// <summary>
        /// Changes the admin PIN from strings. It follows the same checks and dispatch as
        /// OnChangeUserPin, calling the admin methods of each back end.
        /// </summary>
        protected override CommonReturnCode OnChangeAdminPin(string currentPin, string newPin)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                if (string.IsNullOrWhiteSpace(currentPin))
                    throw new CommonException("The currentPin argument is invalid", CommonReturnCode.ARGUMENT);

                if (string.IsNullOrWhiteSpace(newPin))
                    throw new CommonException("The newPin argument is invalid", CommonReturnCode.ARGUMENT);

                if (this._processor.ReadOnly)
                {
                    LogManager.GetCurrentClassLogger().Warn("Active " + this._SCardDLLEntry.ProviderType.ToStringValue() +
                                                            " processor for the " + this._SCardInfo.CardSeriesString +
                                                            " Smart Card in " + _cardReaderAttribs.CardReaderName +
                                                            " is Read Only");
                    return CommonReturnCode.READ_ONLY;
                }

                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    returnCode = (this._processor as ISCardMiddlewareProcessor).ChangeSmartCardAdminPin(_cardReaderAttribs.CardReaderName,
                                                                                                        currentPin,
                                                                                                        newPin);
                    if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("Failed to successfully execute Middleware method 'ChangeSmartCardAdminPin'",
                                                  returnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                {
                    PKCS11ReturnCode p11ReturnCode = (this._processor as IAGSCardP11Wrapper).ChangeSmartCardAdminPin(currentPin, newPin);
                    if (p11ReturnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("Failed to successfully execute PKCS#11 CSP Processor method 'ChangeSmartCardAdminPin'",
                                                  p11ReturnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    // As for the user PIN, CIV receives both admin PINs as ASCII bytes.
                    PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).ChangeAdminPin(_cardReaderAttribs.CardReaderName,
                                                                                                                   Encoding.ASCII.GetBytes(currentPin),
                                                                                                                   Encoding.ASCII.GetBytes(newPin));
                    if (civReturnCode != PIVAPIReturnCode.PIV_OK)
                        throw new PIVAPIException("Failed to successfully execute CIVAPI Processor method 'ChangeAdminPin'",
                                                  civReturnCode);
                }
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }

            return returnCode;
        }

        /// <summary>
        /// Overload that takes byte arrays. CIV gets the bytes unchanged, while middleware and
        /// PKCS#11 decode them with Encoding.ASCII, which turns any byte above 0x7F into '?'.
        /// Worked case: the bytes 0x31 0x32 0x33 0x34 become "1234".
        /// </summary>
        protected override CommonReturnCode OnChangeAdminPin(byte[] currentPin, byte[] newPin)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                // Null and zero-length arrays are both refused. A PIN made only of spaces, which
                // the string overload refuses, passes this check.
                if (currentPin == null || currentPin.Length == 0)
                    throw new CommonException("The currentPin argument is invalid", CommonReturnCode.ARGUMENT);

                if (newPin == null || newPin.Length == 0)
                    throw new CommonException("The newPin argument is invalid", CommonReturnCode.ARGUMENT);

                if (this._processor.ReadOnly)
                {
                    LogManager.GetCurrentClassLogger().Warn("Active " + this._SCardDLLEntry.ProviderType.ToStringValue() +
                                                            " processor for the " + this._SCardInfo.CardSeriesString +
                                                            " Smart Card in " + _cardReaderAttribs.CardReaderName +
                                                            " is Read Only");
                    return CommonReturnCode.READ_ONLY;
                }

                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    // Decoded to strings because the middleware interface takes string PINs.
                    returnCode = (this._processor as ISCardMiddlewareProcessor).ChangeSmartCardAdminPin(_cardReaderAttribs.CardReaderName,
                                                                                                        Encoding.ASCII.GetString(currentPin),
                                                                                                        Encoding.ASCII.GetString(newPin));
                    if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("Failed to successfully execute Middleware method 'ChangeSmartCardAdminPin'",
                                                  returnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                {
                    PKCS11ReturnCode p11ReturnCode = (this._processor as IAGSCardP11Wrapper).ChangeSmartCardAdminPin(Encoding.ASCII.GetString(currentPin),
                                                                                                                     Encoding.ASCII.GetString(newPin));
                    if (p11ReturnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("Failed to successfully execute PKCS#11 CSP Processor method 'ChangeSmartCardAdminPin'",
                                                  p11ReturnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    // No encoding step: the caller's bytes reach CIV exactly as supplied.
                    PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).ChangeAdminPin(_cardReaderAttribs.CardReaderName,
                                                                                                                   currentPin,
                                                                                                                   newPin);
                    if (civReturnCode != PIVAPIReturnCode.PIV_OK)
                        throw new PIVAPIException("Failed to successfully execute CIVAPI Processor method 'ChangeAdminPin'",
                                                  civReturnCode);
                }
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }

            return returnCode;
        }

        /// <summary>
        /// Unblocks the user PIN using the admin PIN and the new or unblock PIN as strings, after
        /// the same empty-argument and read-only checks as the PIN change methods.
        /// </summary>
        protected override CommonReturnCode OnUnblockUserPin(string adminPin, string unblockPin)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                if (string.IsNullOrWhiteSpace(adminPin))
                    throw new CommonException("The adminPin argument is invalid", CommonReturnCode.ARGUMENT);

                if (string.IsNullOrWhiteSpace(unblockPin))
                    throw new CommonException("The unblockPin argument is invalid", CommonReturnCode.ARGUMENT);

                if (this._processor.ReadOnly)
                {
                    LogManager.GetCurrentClassLogger().Warn("Active " + this._SCardDLLEntry.ProviderType.ToStringValue() +
                                                            " processor for the " + this._SCardInfo.CardSeriesString +
                                                            " Smart Card in " + _cardReaderAttribs.CardReaderName +
                                                            " is Read Only");
                    return CommonReturnCode.READ_ONLY;
                }

                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    returnCode = (this._processor as ISCardMiddlewareProcessor).UnblockSmartCardPin(_cardReaderAttribs.CardReaderName,
                                                                                                    adminPin,
                                                                                                    unblockPin);
                    if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("Failed to successfully execute Middleware method 'UnblockSmartCardPin'",
                                                  returnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                {
                    PKCS11ReturnCode p11ReturnCode = (this._processor as IAGSCardP11Wrapper).UnblockSmartCardPin(adminPin, unblockPin);
                    if (p11ReturnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("Failed to successfully execute PKCS#11 CSP Processor method 'UnblockSmartCardPin'",
                                                  p11ReturnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    // CIV receives both values as ASCII bytes, admin PIN first.
                    PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).UnblockUserPin(_cardReaderAttribs.CardReaderName,
                                                                                                                   Encoding.ASCII.GetBytes(adminPin),
                                                                                                                   Encoding.ASCII.GetBytes(unblockPin));
                    if (civReturnCode != PIVAPIReturnCode.PIV_OK)
                        throw new PIVAPIException("Failed to successfully execute PIVAPI Processor method 'UnblockUserPin'",
                                                  civReturnCode);
                }
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }

            return returnCode;
        }

        /// <summary>
        /// Byte-array overload of the unblock. CIV gets the bytes unchanged, and middleware and
        /// PKCS#11 get ASCII-decoded strings.
        /// </summary>
        protected override CommonReturnCode OnUnblockUserPin(byte[] adminPin, byte[] unblockPin)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                // Null or empty arrays are refused with ARGUMENT before the read-only check.
                if (adminPin==null || adminPin.Length == 0)
                    throw new CommonException("The adminPin argument is invalid", CommonReturnCode.ARGUMENT);

                if (unblockPin == null || unblockPin.Length == 0)
                    throw new CommonException("The unblockPin argument is invalid", CommonReturnCode.ARGUMENT);

                if (this._processor.ReadOnly)
                {
                    LogManager.GetCurrentClassLogger().Warn("Active " + this._SCardDLLEntry.ProviderType.ToStringValue() +
                                                            " processor for the " + this._SCardInfo.CardSeriesString +
                                                            " Smart Card in " + _cardReaderAttribs.CardReaderName +
                                                            " is Read Only");
                    return CommonReturnCode.READ_ONLY;
                }

                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    // Bytes above 0x7F become '?' when decoded here, so a PIN made of such bytes
                    // will not reach the middleware unchanged.
                    returnCode = (this._processor as ISCardMiddlewareProcessor).UnblockSmartCardPin(_cardReaderAttribs.CardReaderName,
                                                                                                    Encoding.ASCII.GetString(adminPin),
                                                                                                    Encoding.ASCII.GetString(unblockPin));
                    if (returnCode != CommonReturnCode.OK)
                        throw new CommonException("Failed to successfully execute Middleware method 'UnblockSmartCardPin'",
                                                  returnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                {
                    PKCS11ReturnCode p11ReturnCode = (this._processor as IAGSCardP11Wrapper).UnblockSmartCardPin(Encoding.ASCII.GetString(adminPin),
                                                                                                                 Encoding.ASCII.GetString(unblockPin));
                    if (p11ReturnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("Failed to successfully execute PKCS#11 CSP Processor method 'UnblockSmartCardPin'",
                                                  p11ReturnCode);
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    // Passed through without conversion, unlike the string overload.
                    PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).UnblockUserPin(_cardReaderAttribs.CardReaderName,
                                                                                                                   adminPin,
                                                                                                                   unblockPin);
                    if (civReturnCode != PIVAPIReturnCode.PIV_OK)
                        throw new PIVAPIException("Failed to successfully execute PIVAPI Processor method 'UnblockUserPin'",
                                                  civReturnCode);
                }
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }

            return returnCode;
        }

        /// <summary>
        /// Locks the user PIN. Middleware and PKCS#11 do it by presenting random wrong PINs until
        /// the card reports the PIN as locked, while CIV has a direct lock call. The PIN loops have
        /// no attempt limit and end only on the locked result or an exception.
        /// </summary>
        protected override CommonReturnCode OnLockUserPin()
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            // Replaced by a fresh random value on each pass of the loop.
            string lockPin = string.Empty;
            // Loop flag, cleared only when a back end reports the PIN as locked.
            bool pinNotYetLocked = true;
            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                if (this._processor.ReadOnly)
                {
                    LogManager.GetCurrentClassLogger().Warn("Active " + this._SCardDLLEntry.ProviderType.ToStringValue() +
                                                            " processor for the " + this._SCardInfo.CardSeriesString +
                                                            " Smart Card in " + _cardReaderAttribs.CardReaderName +
                                                            " is Read Only");
                    return CommonReturnCode.READ_ONLY;
                }

                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    do
                    {
                        // Each pass generates a fresh random PIN and sends it to the middleware
                        // lock call. A PIN_INCORRECT result means the attempt was spent, so the
                        // loop tries again with a new PIN. A FALSE result clears pinNotYetLocked and
                        // ends the loop. Any other code aborts through the catch block.
                        this.RandomPinGeneration(out lockPin, this._SCardInfo.Category == SCardCategory.ALL_3_0);
                        returnCode = (this._processor as ISCardMiddlewareProcessor).LockSmartCard(_cardReaderAttribs.CardReaderName,
                                                                                                  lockPin);
                        if (returnCode == CommonReturnCode.FALSE)
                            pinNotYetLocked = false;
                        else
                        {
                            if (returnCode != CommonReturnCode.PIN_INCORRECT)
                                throw new CommonException("Failed to successfully execute Middleware method 'LockSmartCard'",
                                                          returnCode);
                        }
                    } while (pinNotYetLocked);

                    returnCode = CommonReturnCode.OK;
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                {
                    do
                    {
                        // ALL_3_0 cards get a PIN made only of digits, and other categories draw
                        // from the full character list.
                        this.RandomPinGeneration(out lockPin, this._SCardInfo.Category == SCardCategory.ALL_3_0);
                        PKCS11ReturnCode p11ReturnCode = (this._processor as IAGSCardP11Wrapper).LockSmartCardUserPin(lockPin);
                        // CKR_PIN_LOCKED means the retry counter is used up, which is the intended
                        // end of the loop.
                        if (p11ReturnCode == PKCS11ReturnCode.CKR_PIN_LOCKED)
                            pinNotYetLocked = false;
                        else
                        {
                            // PKCS#11 version of the loop: CKR_PIN_INVALID means the random PIN
                            // was rejected and another is tried, and any code other than that or
                            // CKR_PIN_LOCKED aborts.
                            if (p11ReturnCode != PKCS11ReturnCode.CKR_PIN_INVALID)
                                throw new PKCS11Exception("Failed to successfully execute PKCS11 CSP Processor method 'LockSmartCardUserPin'",
                                                          p11ReturnCode);
                        }
                    } while (pinNotYetLocked);

                    returnCode = CommonReturnCode.OK;
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    // CIV locks the PIN in one call without taking a PIN, so no random PINs are
                    // generated on this path.
                    PIVAPIReturnCode civReturnCode = (this._processor as ICIVAPISmartCardProcessor).LockUserPin(_cardReaderAttribs.CardReaderName);
                    if (civReturnCode != PIVAPIReturnCode.PIV_OK)
                        throw new PIVAPIException("Failed to successfully execute CIVAPI Processor method 'LockUserPin'",
                                                  civReturnCode);
                }
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }

            return returnCode;
        }

        /// <summary>
        /// Asks the back end whether the card content is consistent and returns a validity value
        /// instead of a code. PKCS#11 always gives UNSUPPORTED. The catch maps errors: a
        /// CommonException with NOT_IMPLEMENTED gives UNSUPPORTED, and any other CommonException
        /// gives ERROR. Any other exception type keeps the value held so far, except that VALID is
        /// forced to ERROR.
        /// </summary>
        protected override SmartCardContentValidity OnCheckContentValidity()
        {
            // Because the value starts at INVALID, an exception thrown before any assignment, such
            // as a call on a null processor, returns INVALID rather than ERROR.
            SmartCardContentValidity contentValidity = SmartCardContentValidity.INVALID;
            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    // The alias list is received but not used.
                    List<HSKEYCONTINFO> aliasList = null;
                    contentValidity = (this._processor as ISCardMiddlewareProcessor).CheckSmartCardContentValidity(_cardReaderAttribs.CardReaderName,
                                                                                                                  out aliasList);
                    if (contentValidity == SmartCardContentValidity.ERROR)
                        throw new CommonException("Failed to successfully execute Middleware method 'CheckSmartCardContentValidity'",
                                                  CommonReturnCode.INVALID_OPERATION);

                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                {
                    // No PKCS#11 call is made; UNSUPPORTED is returned directly.
                    contentValidity = SmartCardContentValidity.UNSUPPORTED;
                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    contentValidity = (this._processor as ICIVAPISmartCardProcessor).ValidateCardContent(_cardReaderAttribs.CardReaderName);
                    if (contentValidity == SmartCardContentValidity.ERROR)
                        throw new CommonException("Failed to successfully execute CIVAPI Processor method 'ValidateCardContent'",
                                                  CommonReturnCode.INVALID_OPERATION);
                }
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                // The type is compared exactly, so a subclass of CommonException takes the generic
                // branch and keeps the current validity value.
                if (ex.GetType() == typeof(CommonException))
                {
                    logMsg = "Common Exception occurred: " + ex.Message;
                    if ((ex as CommonException).returnCode == CommonReturnCode.NOT_IMPLEMENTED)
                        contentValidity = SmartCardContentValidity.UNSUPPORTED;
                    else
                        contentValidity = SmartCardContentValidity.ERROR;
                }
                else if (ex.GetType() == typeof(PKCS11Exception))
                {
                    logMsg = "PKCS#11 Exception occurred: " + ex.Message;
                }
                else
                {
                    logMsg = "Exception occurred: " + ex.Message + ".";
                }

                // This only matters if VALID was assigned before a later exception; it keeps the
                // method from reporting VALID after a failure.
                if (contentValidity == SmartCardContentValidity.VALID)
                    contentValidity = SmartCardContentValidity.ERROR;

                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }

            return contentValidity;
        }

        /// <summary>
        /// Clears the middleware minidriver cache. PKCS#11 and CIV report NOT_IMPLEMENTED, and so
        /// does a read-only processor. In the catch, the CommonException code chooses
        /// NOT_IMPLEMENTED or CACHE_CLEAR_ERROR. Any other exception leaves CACHE_CLEARED, which is
        /// then changed to CACHE_CLEAR_ERROR, so the catch never lets CACHE_CLEARED through.
        /// </summary>
        protected override SmartCardCacheClearance.SCardCacheClearResult OnCacheClearance(string userPin)
        {
            // Starts as a success value, and only the middleware result or the catch replaces it.
            SmartCardCacheClearance.SCardCacheClearResult clearResult = 
                SmartCardCacheClearance.SCardCacheClearResult.CACHE_CLEARED;
            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                if (this._processor.ReadOnly)
                {
                    LogManager.GetCurrentClassLogger().Warn("Active " + this._SCardDLLEntry.ProviderType.ToStringValue() +
                                                            " processor for the " + this._SCardInfo.CardSeriesString +
                                                            " Smart Card in " + _cardReaderAttribs.CardReaderName +
                                                            " is Read Only");
                    // A read-only processor is reported as NOT_IMPLEMENTED, since this result type
                    // has no separate read-only value.
                    return SmartCardCacheClearance.SCardCacheClearResult.NOT_IMPLEMENTED;
                }

                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    // userPin is passed to the middleware without an emptiness check.
                    clearResult = (this._processor as ISCardMiddlewareProcessor).ClearMinidriverCache(_cardReaderAttribs.CardReaderName,
                                                                                                       userPin);
                    if (clearResult == SmartCardCacheClearance.SCardCacheClearResult.CACHE_CLEAR_ERROR)
                        throw new CommonException("Failed to successfully execute Middleware method 'ClearMiddlewareCache'",
                                                  CommonReturnCode.INVALID_OPERATION);

                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP ||
                         this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    // No processor call is made for these two provider types.
                    clearResult = SmartCardCacheClearance.SCardCacheClearResult.NOT_IMPLEMENTED;
                }
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                // Exact type match again, so a derived exception type falls to the generic branch.
                if (ex.GetType() == typeof(CommonException))
                {
                    logMsg = "Common Exception occurred: " + ex.Message;
                    if ((ex as CommonException).returnCode == CommonReturnCode.NOT_IMPLEMENTED)
                        clearResult = SmartCardCacheClearance.SCardCacheClearResult.NOT_IMPLEMENTED;
                    else
                        clearResult = SmartCardCacheClearance.SCardCacheClearResult.CACHE_CLEAR_ERROR;
                }
                else
                {
                    logMsg = "Exception occurred: " + ex.Message + ".";
                }

                // Worked case: a NullReferenceException leaves CACHE_CLEARED, and this step
                // returns CACHE_CLEAR_ERROR instead.
                if (clearResult == SmartCardCacheClearance.SCardCacheClearResult.CACHE_CLEARED)
                    clearResult = SmartCardCacheClearance.SCardCacheClearResult.CACHE_CLEAR_ERROR;

                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }

            return clearResult;
        }

        /// <summary>
        /// Asks the middleware to repair the card. PKCS#11 and CIV report
        /// CARD_REPAIR_NOT_IMPLEMENTED, and so does a read-only processor. The catch maps failures
        /// the same way as OnCacheClearance, so a failed repair never returns CARD_REPAIR_COMPLETE.
        /// </summary>
        protected override SmartCardRepairDetails.SmartCardRepairStatus OnRepairSmartCard(string pinNumber)
        {
            // Starts as a success value, and the catch replaces it if anything fails before the
            // method returns.
            SmartCardRepairDetails.SmartCardRepairStatus repairResult = SmartCardRepairDetails.SmartCardRepairStatus.CARD_REPAIR_COMPLETE;
            try
            {
                if (!this._isValid)
                    throw new CommonException("Agnostic Smart Card is not initialized", CommonReturnCode.NOT_INITIALIZED);

                if (this._processor.ReadOnly)
                {
                    LogManager.GetCurrentClassLogger().Warn("Active " + this._SCardDLLEntry.ProviderType.ToStringValue() +
                                                            " processor for the " + this._SCardInfo.CardSeriesString +
                                                            " Smart Card in " + _cardReaderAttribs.CardReaderName +
                                                            " is Read Only");
                    // Read-only is reported as NOT_IMPLEMENTED, because the repair status has no
                    // read-only value.
                    return SmartCardRepairDetails.SmartCardRepairStatus.CARD_REPAIR_NOT_IMPLEMENTED;
                }

                if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    // pinNumber goes to the middleware without any check.
                    repairResult = (this._processor as ISCardMiddlewareProcessor).RepairSmartCard(_cardReaderAttribs.CardReaderName,
                                                                                                      pinNumber);
                    if (repairResult == SmartCardRepairDetails.SmartCardRepairStatus.CARD_REPAIR_FAIL)
                        throw new CommonException("Failed to successfully execute Middleware method 'ReapirSmartCard'",
                                                  CommonReturnCode.INVALID_OPERATION);

                }
                else if (this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP ||
                         this._SCardDLLEntry.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI)
                {
                    repairResult = SmartCardRepairDetails.SmartCardRepairStatus.CARD_REPAIR_NOT_IMPLEMENTED;
                }
                else
                    throw new CommonException("Unsupported Smart Card processor type!", CommonReturnCode.NOT_IMPLEMENTED);
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                // A CommonException chooses between NOT_IMPLEMENTED and FAIL; a PKCS11Exception or
                // any other exception only sets the log message.
                if (ex.GetType() == typeof(CommonException))
                {
                    logMsg = "Common Exception occurred: " + ex.Message;
                    if ((ex as CommonException).returnCode == CommonReturnCode.NOT_IMPLEMENTED)
                        repairResult = SmartCardRepairDetails.SmartCardRepairStatus.CARD_REPAIR_NOT_IMPLEMENTED;
                    else
                        repairResult = SmartCardRepairDetails.SmartCardRepairStatus.CARD_REPAIR_FAIL;
                }
                else if (ex.GetType() == typeof(PKCS11Exception))
                {
                    logMsg = "PKCS#11 Exception occurred: " + ex.Message;
                }
                else
                {
                    logMsg = "Exception occurred: " + ex.Message + ".";
                }

                // Worked case: an exception other than CommonException thrown before any
                // assignment leaves CARD_REPAIR_COMPLETE, and this step changes it to
                // CARD_REPAIR_FAIL.
                if (repairResult == SmartCardRepairDetails.SmartCardRepairStatus.CARD_REPAIR_COMPLETE)
                    repairResult = SmartCardRepairDetails.SmartCardRepairStatus.CARD_REPAIR_FAIL;

                LogManager.GetCurrentClassLogger()?.Error(logMsg);
            }

            return repairResult;
        }

        // INTERNAL HELPERS:
        protected CommonReturnCode RandomPinGeneration(out string outRndPinNo, bool isPiv)
        {
            // Builds an eight-character PIN by drawing characters from characterList with the
            // instance's Random. For PIV cards the draw is Next(0, 9), whose upper bound is
            // exclusive, so each character is one of the digits 0 to 8. Otherwise any character in
            // the list can appear, accented letters included. Returns FAIL with an empty PIN if an
            // exception occurs.
            CommonReturnCode returnCode = CommonReturnCode.OK;

            // Digits first, so the PIV range, indexes 0 to 8, takes only digits; the letters start
            // at index 10.
            string characterList = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyzäëöüÿßÄÖÜçéýúíóáèÙàõñãêôâ";

            outRndPinNo = string.Empty;

            try
            {
                // Worked case for a PIV card: draws of 3, 0, 8, 1, 1, 5, 2 and 7 give the PIN
                // "30811527".
                for (int counter = 0; counter < 8; counter++)
                {
                    // pick a random character from the valid list and add it to the random pin
                    outRndPinNo += characterList[this._rnd.Next(0,
                                                                isPiv ? 9 : characterList.Length)].ToString();
                }
            }
            catch (Exception ex)
            {
                outRndPinNo = string.Empty;
                LogManager.GetCurrentClassLogger()?.Error(ex.Message);
                returnCode = CommonReturnCode.FAIL;
            }

            return returnCode;
        }

        protected CommonReturnCode FindLegacyKeyContainer(SmartCardAccessProviders.SCardInterfaceProviderType provider,
                                                          CMSCertificateType type,
                                                          out string outkeyContainer)
        {
            // Finds the first container or association label whose lowercased name contains
            // 'spine_auth' for the card holder type, or 'spine_ccca' for the card encryption type.
            // Middleware lists key containers and PKCS#11 lists association labels. An empty card
            // returns NOTHING_ENUMERATED, no match returns NOT_FOUND, and other providers return
            // NOT_IMPLEMENTED. The name is returned in outkeyContainer and is empty on any result
            // other than OK.
            string retVal = string.Empty;
            CommonReturnCode returnCode = CommonReturnCode.OK;
            List<string> keyContainers = null;

            try
            {
                // NONE is refused; any type other than the two matched below goes through the scan
                // without matching and returns NOT_FOUND.
                if (type == CMSCertificateType.CMS_CERT_TYPE_NONE)
                    throw new CommonException("The type argument is invalid",
                                              CommonReturnCode.ARGUMENT);

                // The provider comes from the caller, but the processor used is always _processor.
                if (provider ==  SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE &&
                    this._processor == null)
                    throw new CommonException("No smart card middleware processor available to perform the operation",
                                              CommonReturnCode.ARGUMENT);

                if (provider == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP &&
                    this._processor == null)
                    throw new CommonException("No smart card PKCS#11 CSP processor available to perform the operation",
                                              CommonReturnCode.ARGUMENT);

                // Checked because the middleware branch needs the reader name from these
                // attributes.
                if (this._cardReaderAttribs == null)
                    throw new CommonException("The Smart Card Reader attributes are invalid",
                                              CommonReturnCode.ARGUMENT);

                // NOTHING_ENUMERATED from the middleware is kept and later skips the scan.
                if (provider == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE)
                {
                    returnCode = (this._processor as ISCardMiddlewareProcessor).EnumerateKeyContainers(_cardReaderAttribs.CardReaderName,
                                                                                                       out keyContainers);
                    if ((returnCode != CommonReturnCode.OK) &&
                        returnCode != CommonReturnCode.NOTHING_ENUMERATED)
                        throw new CommonException("EnumerateKeyContainers failed",
                                                  returnCode);
                }
                else if (provider == SmartCardAccessProviders.SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP)
                {
                    // The wrapper fills the list, or reports CKR_FILE_NOT_FOUND for an empty card.
                    PKCS11ReturnCode p11ReturnCode =
                        (this._processor as IAGSCardP11Wrapper).EnumerateAssociationLabels(out keyContainers);
                    // The PKCS#11 code is written into the message as eight uppercase hex digits
                    // (a value of 1 prints as 0x00000001), and the exception carries it converted
                    // to a common code.
                    if ((p11ReturnCode != PKCS11ReturnCode.CKR_OK) &&
                        p11ReturnCode != PKCS11ReturnCode.CKR_FILE_NOT_FOUND)
                        throw new CommonException("PKCS#11 CSP EnumerateAssociationLabels failed. PKCS#11 Error Code: (0x" + ((int)p11ReturnCode).ToString("X8") + ") " + p11ReturnCode.ToStringValue(),
                                                  PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode(p11ReturnCode));

                    if (p11ReturnCode == PKCS11ReturnCode.CKR_FILE_NOT_FOUND)
                        returnCode = CommonReturnCode.NOTHING_ENUMERATED;
                }
                else
                {
                    // Other provider types are not searched; the callers then throw this
                    // NOT_IMPLEMENTED.
                    returnCode = CommonReturnCode.NOT_IMPLEMENTED;
                    LogManager.GetCurrentClassLogger().Warn("Processor not supported for legacy container types");
                }

                // The scan runs only when the code is OK, so a list reported as empty is never
                // iterated.
                if (returnCode == CommonReturnCode.OK)
                {
                    // Traverse the keyContainer identifiers and take the first match:
                    foreach (string keyContainerId in keyContainers)
                    {
                        // Worked case: for CMS_CERT_TYPE_CARD_HOLDER and the containers "Key_A",
                        // "USER_SPINE_AUTH_01" and "x_spine_auth_02", the second lowercases to
                        // contain 'spine_auth' and is returned, and the third is never checked.
                        if ((type == CMSCertificateType.CMS_CERT_TYPE_CARD_HOLDER &&
                             keyContainerId.ToLower().Contains("spine_auth")))
                        {
                            retVal = keyContainerId;
                            break;
                        }
                        else if ((type == CMSCertificateType.CMS_CERT_TYPE_CARD_ENCRYPTION &&
                                  keyContainerId.ToLower().Contains("spine_ccca")))
                        {
                            retVal = keyContainerId;
                            break;
                        }
                    }

                    // An empty or whitespace result after the scan means no match, which the
                    // callers tolerate as NOT_FOUND.
                    if (string.IsNullOrWhiteSpace(retVal))
                    {
                        returnCode = CommonReturnCode.NOT_FOUND;
                    }
                }
            }
            catch (Exception ex)
            {
                string logMsg = string.Empty;
                retVal = string.Empty;
                (returnCode, logMsg) = this.ExceptionHandler(ex);
                LogManager.GetCurrentClassLogger().Error(logMsg);
            }
            finally
            {
                outkeyContainer = retVal;
            }

            return returnCode;
        }

        /// <summary>
        /// Turns any exception into a common code and a log message, and never returns OK. A
        /// CommonException supplies its own code, PKCS11Exception and PIVAPIException codes are
        /// converted with their utility mappings, and every other exception type gives FAIL. The
        /// type is compared exactly, so subclasses of these exceptions are treated as generic ones.
        /// </summary>
        protected (CommonReturnCode returnCode, string exceptionString) ExceptionHandler(Exception ex)
        {
            CommonReturnCode returnCode = CommonReturnCode.OK;
            string logMsg = string.Empty;

            // GetType equality rather than 'is', so only the exact CommonException type reads
            // returnCode.
            if (ex.GetType() == typeof(CommonException))
            {
                returnCode = (ex as CommonException).returnCode;
                logMsg = "Common Exception occurred: " + ex.Message;
            }
            else if (ex.GetType() == typeof(PKCS11Exception))
            {
                PKCS11ReturnCode p11ReturnCode = (ex as PKCS11Exception).returnCode;
                // An exception carrying CKR_OK would otherwise map to a success code, so it is
                // reported as FAIL.
                if (p11ReturnCode == PKCS11ReturnCode.CKR_OK)
                {
                    returnCode = CommonReturnCode.FAIL;
                }
                else
                {
                    returnCode = PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode(p11ReturnCode);
                }
                logMsg = "PKCS11 Exception occurred: " + ex.Message;
            }
            else if (ex.GetType() == typeof(PIVAPIException))
            {
                PIVAPIReturnCode civReturnCode = (ex as PIVAPIException).ReturnCode;
                // The same guard for CIV: PIV_OK inside an exception becomes FAIL.
                if (civReturnCode == PIVAPIReturnCode.PIV_OK)
                {
                    returnCode = CommonReturnCode.FAIL;
                }
                else
                {
                    returnCode = PIVCIVUtils.PIVAPIReturnCodeToCommonReturnCode(civReturnCode);
                }
                logMsg = "PIVAPI Exception occurred: " + ex.Message;
            }
            else
            {
                logMsg = "Exception occurred: " + ex.Message;
            }

            // Worked case: a CommonException built with code OK, or a NullReferenceException, both
            // come out as FAIL.
            if (returnCode == CommonReturnCode.OK)
                returnCode = CommonReturnCode.FAIL;

            return (returnCode, logMsg);
        }

        /// <summary>
        /// Maps a certificate type to the CIV key slot used by OnImportCertificate.
        /// SmartCardKeyPairTypeToCIVKeyType uses the same slot for each matching type, so a key
        /// pair generated for a type and the certificate later imported for the matching type land
        /// in the same slot. Types with no case give CIVKeyType.NULL, which the caller refuses.
        /// </summary>
        protected CIVKeyType SmartCardCertTypeToCIVKeyType(SmartCardCertType certType)
        {
            CIVKeyType retVal = default(CIVKeyType);
            switch (certType)
            {
                case SmartCardCertType.SCARD_CERT_TYPE_SIGNING:
                    retVal = CIVKeyType.CIV_CL_PIV_AAK;
                    break;
                case SmartCardCertType.SCARD_CERT_TYPE_KEY_MANAGEMENT:
                    retVal = CIVKeyType.CIV_CL_PIV_SIG;
                    break;
                case SmartCardCertType.SCARD_CERT_TYPE_CARD_AUTH:
                    retVal = CIVKeyType.CIV_CL_ENC_MGMT;
                    break;
                case SmartCardCertType.SCARD_CERT_TYPE_AUTHENTICATION:
                    retVal = CIVKeyType.CIV_CL_CDR_AUTH;
                    break;
                case SmartCardCertType.SCARD_CERT_TYPE_AUTHENTICATION_ARCHIVED:
                    retVal = CIVKeyType.CIV_CARD_AUTHK1;
                    break;
                case SmartCardCertType.SCARD_CERT_TYPE_KEY_MANAGEMENT_ARCHIVED:
                    retVal = CIVKeyType.CIV_KEY_MANK1;
                    break;
                case SmartCardCertType.SCARD_CERT_TYPE_KEY_MANAGEMENT_ARCHIVED_2:
                    retVal = CIVKeyType.CIV_KEY_MANK2;
                    break;
                case SmartCardCertType.SCARD_CERT_TYPE_KEY_MANAGEMENT_ARCHIVED_3:
                    retVal = CIVKeyType.CIV_KEY_MANK3;
                    break;
                default:
                    retVal = CIVKeyType.NULL;
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Key pair counterpart of SmartCardCertTypeToCIVKeyType, used by CSR generation. NONE and
        /// values not listed give CIVKeyType.NULL.
        /// </summary>
        protected CIVKeyType SmartCardKeyPairTypeToCIVKeyType(SmartCardKeyPairType keyPairType)
        {
            CIVKeyType retVal = default(CIVKeyType);
            switch (keyPairType)
            {
                case SmartCardKeyPairType.SCARD_KEY_PAIR_TYPE_RSA_1024_2048_SIGNATURE:
                    retVal = CIVKeyType.CIV_CL_PIV_AAK;
                    break;
                case SmartCardKeyPairType.SCARD_KEY_PAIR_TYPE_RSA_1024_2048_KEY_MANAGEMENT:
                    retVal = CIVKeyType.CIV_CL_PIV_SIG;
                    break;
                case SmartCardKeyPairType.SCARD_KEY_PAIR_TYPE_CARD_AUTH:
                    retVal = CIVKeyType.CIV_CL_ENC_MGMT;
                    break;
                case SmartCardKeyPairType.SCARD_KEY_PAIR_TYPE_AUTHENTICATION:
                    retVal = CIVKeyType.CIV_CL_CDR_AUTH;
                    break;
                case SmartCardKeyPairType.SCARD_KEY_PAIR_TYPE_AUTHENTICATION_ARCHIVED:
                    retVal = CIVKeyType.CIV_CARD_AUTHK1;
                    break;
                case SmartCardKeyPairType.SCARD_KEY_PAIR_TYPE_KEY_MANAGEMENT_ARCHIVED:
                    retVal = CIVKeyType.CIV_KEY_MANK1;
                    break;
                case SmartCardKeyPairType.SCARD_KEY_PAIR_TYPE_KEY_MANAGEMENT_ARCHIVED_2:
                    retVal = CIVKeyType.CIV_KEY_MANK2;
                    break;
                case SmartCardKeyPairType.SCARD_KEY_PAIR_TYPE_KEY_MANAGEMENT_ARCHIVED_3:
                    retVal = CIVKeyType.CIV_KEY_MANK3;
                    break;
                default:
                    retVal = CIVKeyType.NULL;
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Accepts only the exact sizes 1024 and 2048; any other size, such as 4096 or 0, returns
        /// INVALID, which the CIV key pair path refuses.
        /// </summary>
        protected AlgoId KeySizeIntegerToAlgoID(uint keySize)
        {
            AlgoId retVal = AlgoId.INVALID;
            switch (keySize)
            {
                case 1024:
                    retVal = AlgoId.ALG_ID_1024_KEY_RSA;
                    break;
                case 2048:
                    retVal = AlgoId.ALG_ID_2048_KEY_RSA;
                    break;
                default:
                    retVal = AlgoId.INVALID;
                    break;
            }

            return retVal;
        }

    }
}
