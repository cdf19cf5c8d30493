/*
 * Watches one named PC/SC reader on a background thread and turns its state changes into card
 * objects and events. StartSmartCardMonitor starts the loop in MonitorSmartCard. Each pass keeps
 * the resource manager context valid, then waits up to 100 ms in SCardGetStatusChange. On
 * insertion, OnGetStatusChangeCardDetected connects and passes the handle to the OnCreateSmartCard
 * factory, initializes the result and raises OnCardDetected; an empty reader raises OnCardRemoved
 * and tears the card down, and timeouts let OnGetStatusChangeTimeout drop a card that reports
 * itself invalid. Call StopSmartCardMonitor, which only clears a flag, then WaitForStop;
 * SmartCardUtils is an empty class.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static HSPIVAPIWrapper.WinApiDefines;
using static HSPKCS11Wrapper.CryptoKiDefines;
using HSWinSCard;
using HSUtils;
using static HSWinSCard.WinSCard;
using HSPIVAPIWrapper;
using HSPKCS11Wrapper;

namespace SelleMex
{
    public class SmartCardReader : ISCardReader
    {
        /// <summary>
        /// Card object built by the factory for the card now in the reader. Non-null means HasCard
        /// is true; the monitor thread sets and clears it.
        /// </summary>
        private SmartCard _activeSCard = null;
        private readonly SCardReaderAttribs _cardReaderAttribs = null;
        /// <summary>
        /// Cached once in the constructor; CardReaderTypeName reads this copy, not the live
        /// CardReaderType property.
        /// </summary>
        private SCardReaderType _cardReaderType;
        private System.Threading.Thread _thrdCardMon = null;
        /// <summary>
        /// Volatile so the monitor thread sees a false written by StopSmartCardMonitor on another
        /// thread at its next loop check.
        /// </summary>
        private volatile bool _thrdRdrRunThread = false;
        /// <summary>
        /// Resource manager context owned by the monitor thread. It is established or checked on
        /// every pass and released in the monitor's finally block.
        /// </summary>
        private IntPtr _hContext = IntPtr.Zero;
        /// <summary>
        /// Connection handle from SCardConnect, held by the reader only until a card object takes
        /// it over. Zero means the reader holds no connection, and a new insertion is handled only
        /// while it is zero.
        /// </summary>
        private IntPtr _hCardContext = IntPtr.Zero;
        protected OnCreateSmartCardDelegate _onCreateSmartCard = null;
        /// <summary>
        /// Lets the driver pick T=0, T=1 or raw at connect time; the chosen protocol comes back
        /// from SCardConnect.
        /// </summary>
        private SCardPreferredProtocols _preferredProtocols = SCardPreferredProtocols.SCARD_PROTOCOL_T0
                                                | SCardPreferredProtocols.SCARD_PROTOCOL_T1
                                                | SCardPreferredProtocols.SCARD_PROTOCOL_RAW;
        /// <summary>
        /// Holds the protocol negotiated by the latest successful connect, set through
        /// SetActiveProtocol.
        /// </summary>
        private SCardPreferredProtocols _activeProtocol = SCardPreferredProtocols.SCARD_PROTOCOL_UNDEFINED;
        /// <summary>
        /// Private backing events, reached through the locked add and remove accessors below.
        /// </summary>
        private event OnCardDectectedDelegate _onSmartCardDetected = null;
        private event OnCardRemovedDelegate _onSmartCardRemoved = null;

        /// <summary>
        /// Serializes event subscription, HasCard and the monitor's state-change handling. Handlers
        /// are raised while it is held, so another thread subscribing during a callback waits until
        /// processing ends.
        /// </summary>
        private readonly object _guard = new object();

        // Constructor
        public SmartCardReader(SCardReaderAttribs scardReaderAttribs)
        {
            // Every other member relies on the attributes, so construction fails fast without
            // them.
            if (scardReaderAttribs == null)
            {
                throw (new Exception("Smart Card Reader Attributes object is null"));
            }
            _cardReaderAttribs = scardReaderAttribs;
            _cardReaderType = this.CardReaderType;
        }

        // Event handlers
        public OnCreateSmartCardDelegate OnCreateSmartCard { get { return _onCreateSmartCard; } set { _onCreateSmartCard = value; } }

        // Events
        public event OnCardDectectedDelegate OnCardDetected
        {
            add
            {
                lock (_guard)
                {
                    _onSmartCardDetected += value;
                }
            }
            remove
            {
                lock (_guard)
                {
                    _onSmartCardDetected -= value;
                }
            }
        }

        public event OnCardRemovedDelegate OnCardRemoved
        {
            add
            {
                lock (_guard)
                {
                    _onSmartCardRemoved += value;
                }
            }
            remove
            {
                lock (_guard)
                {
                    _onSmartCardRemoved -= value;
                }
            }
        }

        // Properties
        public string CardReaderName { get { return _cardReaderAttribs?.CardReaderName; } }
        /// <summary>
        /// Casts the numeric type ID to the enum. UNKNOWN is only reachable with null attributes,
        /// which the constructor rejects.
        /// </summary>
        public SCardReaderType CardReaderType
        { get { if (_cardReaderAttribs != null) { return (SCardReaderType)_cardReaderAttribs.CrdRdrTypeID; } return SCardReaderType.UNKNOWN; } }
        public string CardReaderTypeName { get { return (SCardReadTypeToString(_cardReaderType)); } }

        /// <summary>
        /// Read under the lock so a caller never sees a card half way through removal.
        /// ActiveSmartCard below is read without it and can differ from this result.
        /// </summary>
        public bool HasCard
        {
            get
            {
                lock (_guard)
                {
                    return _activeSCard != null;
                }
            }
        }
        public SmartCard ActiveSmartCard { get { return _activeSCard; } }

        public string DeviceInstanceId { get { return _cardReaderAttribs?.StrDevInstID; } }

        public Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> HardwareProperties { get { return (_cardReaderAttribs?.HardwareProperties); } }

        // Start the SmartCard Monitor Thread
        public int StartSmartCardMonitor()
        {
            int rc = 0;

            try
            {
                lock (_guard)
                {
                    // Set before the thread starts so the loop's first check passes.
                    _thrdRdrRunThread = true;
                    _thrdCardMon = new Thread(MonitorSmartCard);

                    if (_thrdCardMon != null)
                    {
                        _thrdCardMon.Start();
                        rc = 0;
                    }
                    else
                    {
                        rc = 1;
                    }
                } // lock
            }
            catch (Exception exp)
            {
                NLog.Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error("Exception occurred in startCardReaderMonitor - " + exp.ToString());
            }
            return (rc);
        }

        // Stop the SmartCard Monitor Thread
        public int StopSmartCardMonitor()
        {
            // Returns 1 if the monitor was never started. A 0 only means the flag is cleared,
            // because the thread may still be running.
            int rc = 0;

            try
            {
                lock (_guard)
                {
                    if (_thrdCardMon != null)
                    {
                        // The loop notices this only after the current SCardGetStatusChange
                        // returns, up to 100 ms, and any event handling ends; follow with
                        // WaitForStop.
                        _thrdRdrRunThread = false;
                        rc = 0;
                    }
                    else
                    {
                        rc = 1;
                    }
                } // lock
            }
            catch (Exception exp)
            {
                NLog.Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error("Exception occurred in startCardReaderMonitor - " + exp.ToString());
            }

            return (rc);
        }

        /// <summary>
        /// Blocks until the monitor thread exits: 0 after joining, 1 if never started, 2 if Join
        /// throws. Without a prior stop it returns only when the loop ends on its own after an
        /// error.
        /// </summary>
        public int WaitForStop()
        {
            try
            {
                if (_thrdCardMon != null)
                {
                    _thrdCardMon.Join();
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
            catch (Exception exp)
            {
                NLog.Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error("Exception occurred whilst waiting for thread to join - " + exp.ToString());
                return 2;
            }
        }

        // Thread Monitoring Function
        protected void MonitorSmartCard()
        {
            SCardFunctionReturnCodes rc = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            // Passed by reference to the context helper on every pass. It is set true here after
            // the cancelled, no-service or service-stopped errors.
            bool contextValidationPerformed = false;

            try
            {
                NLog.LogManager.GetCurrentClassLogger()?.Debug("Started Smart Card Monitor thread for '" + this.CardReaderName + ".'");

                uint readerCount = 1;
                // One reader and a 100 ms wait. The timeout drives the invalid-card check and
                // bounds how late a stop request is seen.
                uint timeoutInMS = 100;

                SCARD_READERSTATE[] readerState = new SCARD_READERSTATE[readerCount];
                // Event state from the previous processed change. Insertion handling is skipped
                // when this already had the PRESENT bit.
                uint lastCardCallbackSCardState = 0;

                readerState[0] = new SCARD_READERSTATE();
                readerState[0].szReader = this.CardReaderName;
                // UNAWARE makes the first wait return at once with the reader's real state, so a
                // card already inserted at start is reported.
                readerState[0].dwCurrentState = (uint)SCardState.SCARD_STATE_UNAWARE;
                readerState[0].pvUserData = IntPtr.Zero;
                readerState[0].dwEventState = 0;
                readerState[0].cbAtr = 0;

                while (_thrdRdrRunThread == true)
                {
                    // Any failure to get a usable context ends the loop, and the finally block
                    // then releases whatever context is held.
                    rc = SCardManageContextValidityAndEstablishment(ref _hContext, ref contextValidationPerformed,
                                                3, 10000);
                    if (rc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        NLog.LogManager.GetCurrentClassLogger()?.Warn("Failed to perform context validataion and establishment. Error code: " + WinSCard.WinScardErrorString(rc));
                        _thrdRdrRunThread = false;
                    }
                    else
                    {
                        rc = SCardGetStatusChange(_hContext, timeoutInMS, readerState, readerCount);
                        if (rc != SCardFunctionReturnCodes.SCARD_S_SUCCESS && rc != SCardFunctionReturnCodes.SCARD_E_TIMEOUT)
                        {
                            // These service-level errors keep the thread alive and set the flag,
                            // so the next pass deals with the context again.
                            if (rc == SCardFunctionReturnCodes.SCARD_E_SYSTEM_CANCELLED ||
                                rc == SCardFunctionReturnCodes.SCARD_E_NO_SERVICE ||
                                rc == SCardFunctionReturnCodes.SCARD_E_SERVICE_STOPPED)
                            {
                                contextValidationPerformed = true;
                            }
                            else
                            {
                                NLog.LogManager.GetCurrentClassLogger()?.Warn("Failed during SCardGetStatusChange. Error code: " + WinScardErrorString(rc));
                                // Any other wait error stops the monitor for good; it must be
                                // started again to resume.
                                _thrdRdrRunThread = false;
                            }
                        }
                        else if (rc == SCardFunctionReturnCodes.SCARD_E_TIMEOUT)
                        {

                            // Timeout failures are only logged and never end the loop.
                            rc = OnGetStatusChangeTimeout();
                            if (rc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                            {
                                NLog.LogManager.GetCurrentClassLogger()?.Warn("Failed during OnGetStatusChangeTimeout. Error code: " + WinScardErrorString(rc));
                            }
                        }
                        else
                        {
                            // Everything from here runs with _guard held, including the detected
                            // and removed handlers and the card's worker shutdown.
                            lock (_guard)
                            {
                                // Detection status event processing
                                NLog.LogManager.GetCurrentClassLogger()?.Debug("Smart Card status change detected - " + SCardStateToString((SCardState)readerState[0].dwEventState, ", ") + " ");

                                // Process the card state event data for the card state event
                                if ((readerState[0].dwEventState & (uint)SCardState.SCARD_STATE_EMPTY) == (uint)SCardState.SCARD_STATE_EMPTY)
                                {
                                    // EMPTY is tested before CHANGED, so a change to an empty
                                    // reader always takes this path.
                                    if (_activeSCard != null)
                                    {
                                        // Raise the CardRemoved event
                                        if (_onSmartCardRemoved != null)
                                        {
                                            // Raised before the worker stops and the card is
                                            // cleared, so handlers still get the live card object.
                                            _onSmartCardRemoved(_activeSCard, SmartCardStatus.REMOVED);
                                        }

                                        _activeSCard.StopWorkerThread();
                                        _activeSCard.WaitForWorkerStop();
                                        _activeSCard = null;

                                        WinSCard.SCardDisconnect(_hCardContext, SCardDisposition.SCARD_LEAVE_CARD);
                                    }

                                    // Cleared even when no card object existed, so the next
                                    // insertion passes the zero-handle check.
                                    _hCardContext = IntPtr.Zero;
                                    NLog.LogManager.GetCurrentClassLogger()?.Debug("No Smart Card is present in reader '" + this.CardReaderName + "'");
                                }
                                else if ((readerState[0].dwEventState & (uint)SCardState.SCARD_STATE_CHANGED) == (uint)SCardState.SCARD_STATE_CHANGED && (lastCardCallbackSCardState & (uint)SCardState.SCARD_STATE_PRESENT) != (uint)SCardState.SCARD_STATE_PRESENT)
                                {
                                    // Smart Card inserted
                                    if (_activeSCard != null)
                                    {
                                        // Example: the first event after start carries CHANGED and
                                        // PRESENT with a stored state of 0, so it enters here. A
                                        // later CHANGED event while PRESENT is still set, such as
                                        // another process using the card, finds PRESENT in the
                                        // stored state and is ignored.
                                        NLog.LogManager.GetCurrentClassLogger()?.Warn("Smart Card already present in reader but status change detected. Possible double event that can be ignored. Smart Card status change detected - " + SCardStateToString((SCardState)readerState[0].dwEventState, ", "));
                                    }
                                    // Connects only when no handle is held, a card is present and
                                    // it is not mute.
                                    if (_hCardContext == IntPtr.Zero &&
                                       (readerState[0].dwEventState & (uint)SCardState.SCARD_STATE_PRESENT) == (uint)SCardState.SCARD_STATE_PRESENT &&
                                       (readerState[0].dwEventState & (uint)SCardState.SCARD_STATE_MUTE) != (uint)SCardState.SCARD_STATE_MUTE)
                                    {
                                        // Runs under _guard, so card creation, initialization and
                                        // the detected event all complete before HasCard can be
                                        // read.
                                        rc = OnGetStatusChangeCardDetected();
                                        if (rc == SCardFunctionReturnCodes.SCARD_E_SYSTEM_CANCELLED ||
                                            rc == SCardFunctionReturnCodes.SCARD_E_NO_SERVICE ||
                                            rc == SCardFunctionReturnCodes.SCARD_E_SERVICE_STOPPED)
                                        {
                                            contextValidationPerformed = true;
                                        }
                                        else if (rc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                                        {
                                            // The stored state will now include PRESENT, so no new
                                            // attempt is made until the reader reports empty and
                                            // the card is inserted again.
                                            _hCardContext = IntPtr.Zero;
                                            NLog.LogManager.GetCurrentClassLogger()?.Warn("Failed during OnGetStatusChangeCardDetected(). Error Code: " + WinSCard.WinScardErrorString(rc));
                                        }
                                    }
                                    else if ((readerState[0].dwEventState & (uint)SCardState.SCARD_STATE_MUTE) == (uint)SCardState.SCARD_STATE_MUTE)
                                    {
                                        // A mute card gets no connection and no events; the stored
                                        // state still advances below.
                                        NLog.LogManager.GetCurrentClassLogger()?.Warn("State change for '{0}' detects a unresponsive Smart Card in the reader. Skipping detection event processing for this card. Error Code: " + readerState[0].szReader);
                                    }
                                }
                                // Telling SCardGetStatusChange the state now known makes the next
                                // call wait for a real change instead of returning at once. On
                                // error and timeout passes it is left unchanged.
                                lastCardCallbackSCardState = readerState[0].dwCurrentState = readerState[0].dwEventState;
                            } // lock
                        }
                    }
                } // while (_thrdRdrRunThread == true)
            }
            catch (Exception exp)
            {
                NLog.LogManager.GetCurrentClassLogger()?.Error("Exception occurred while executing Smart Card Reader Monitor Thread: " + exp.Message);
            }
            finally
            {
                // Runs on every exit from the loop, including an exception, so the context does
                // not outlive the thread.
                if (_hContext != IntPtr.Zero)
                {
                    WinSCard.SCardReleaseContext(_hContext);
                }
                _hContext = IntPtr.Zero;
            }
            NLog.LogManager.GetCurrentClassLogger()?.Debug("Stopped Smart Card Monitor thread for '" + this.CardReaderName + "'.");

        }

        /// <summary>
        /// Called on each 100 ms timeout. IsValid is checked outside the lock, then the removal
        /// event is raised with INVALID and the card is dropped. Unlike an empty-reader removal, no
        /// worker stop or disconnect happens here. Only an exception makes this return a
        /// non-success code, which the monitor logs before carrying on.
        /// </summary>
        protected SCardFunctionReturnCodes OnGetStatusChangeTimeout()
        {
            SCardFunctionReturnCodes rc = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            try
            {
                // There have been changes where we do not present a Smart Card eventhandling to the client for a non-normal card.
                // This means that the card can be only accessed via direct WinSCard smart card api calls.  In order to avoid bad
                // card removal processing calling disconnect on already disconnected card context we must detect the removal of the card
                // during a timeout event.
                if (_activeSCard != null && _activeSCard.IsValid == false)
                {
                    lock (_guard)
                    {
                        NLog.LogManager.GetCurrentClassLogger()?.Warn("Detected invalid Smart Card in '" + this.CardReaderName + "'. Raising remove event.");
                        // Raise the CardRemoved event
                        if (_onSmartCardRemoved != null)
                        {
                            _onSmartCardRemoved(_activeSCard, SmartCardStatus.INVALID);
                        }

                        _activeSCard = null;
                    }
                }
            }
            catch (Exception exp)
            {
                NLog.LogManager.GetCurrentClassLogger()?.Warn("Exception occurred: " + exp.Message);

                // rc is still success here, so any exception reports an internal error.
                if (rc == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    rc = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
                }
            }

            return (rc);
        }

        /// <summary>
        /// Called by the monitor with _guard held, after it checked no handle is held and the card
        /// is present and not mute. It returns the connect error, a creation error,
        /// UNSUPPORTED_FEATURE without a factory, or success. The monitor treats service-level
        /// codes as a context problem and clears the handle on other failures.
        /// </summary>
        protected SCardFunctionReturnCodes OnGetStatusChangeCardDetected()
        {
            CommonReturnCode genRc = CommonReturnCode.SCARD_S_SUCCESS;
            SCardFunctionReturnCodes scardRc = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            SCardPreferredProtocols activeProtocol = SCardPreferredProtocols.SCARD_PROTOCOL_UNDEFINED;

            try
            {
                // Card Inserted Process
                NLog.LogManager.GetCurrentClassLogger()?.Debug("Smart Card present in reader '" + this.CardReaderName + "'");
                NLog.LogManager.GetCurrentClassLogger()?.Debug("Smart Card Connecting...");

                // Shared mode lets other applications use the card too. The handle lands straight
                // in _hCardContext, so every later path must either give it to a card object or
                // disconnect it.
                scardRc = SCardConnect(_hContext, this.CardReaderName, SCardShareMode.SCARD_SHARE_SHARED, _preferredProtocols, out _hCardContext, out activeProtocol);
                if (scardRc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    return scardRc;
                }

                NLog.LogManager.GetCurrentClassLogger()?.Debug("Smart Card Connected.");
                SetActiveProtocol(activeProtocol);

                if (_onCreateSmartCard != null)
                {
                    NLog.LogManager.GetCurrentClassLogger()?.Debug("Creating Smart Card Object...");
                    try
                    {
                        // Called with the new handle before the factory runs. A non-success code
                        // skips creation, lets the finally disconnect, and is returned to the
                        // monitor.
                        scardRc = _cardReaderAttribs.UpdateATRAndSCardInfo(_hCardContext);
                        if (scardRc == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        {
                            // First try making the contact interface smart card to see if it is compliant and or std.
                            _activeSCard = this._onCreateSmartCard(_hCardContext, this, _cardReaderAttribs);
                            if (_activeSCard == null)
                            {
                                // Caught by the inner handler below, which reports an internal
                                // error while the finally disconnects the handle still held.
                                throw (new SCardException("Failed to create Smart Card object.", SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR));
                            }

                            // If the smart card is created successfully the _hCardContext handle becomes owned by it.
                            // so we attend to the smart card to do ths apropriate disconnect during fatal deinitialization.
                            _hCardContext = IntPtr.Zero;

                            // Card present, initialize the card object.
                            genRc = _activeSCard.Initialize();
                            // On failure the card object is dropped. The finally does not
                            // disconnect, because the handle was already handed over.
                            if (genRc == CommonReturnCode.SCARD_S_SUCCESS)
                            {
                                NLog.LogManager.GetCurrentClassLogger()?.Debug("Created and intialized Smart Card Object.");

                                // Raised on the monitor thread while _guard is held.
                                if (_onSmartCardDetected != null)
                                {
                                    _onSmartCardDetected(_activeSCard);
                                }
                            }
                            else
                            {
                                NLog.LogManager.GetCurrentClassLogger()?.Warn("Failed to intialized Smart Card Object. Error Code " + genRc.ToString());
                                _activeSCard = null;
                            }
                        }
                        else
                        {
                            NLog.LogManager.GetCurrentClassLogger()?.Warn("Error occurred whilst processing Smart Card. Try again.");
                            _activeSCard = null;
                        }
                    }
                    catch (System.Exception exp)
                    {
                        scardRc = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
                        NLog.LogManager.GetCurrentClassLogger()?.Warn("Exception occurred during Smart Card creation and initialization: " + exp.Message);
                        _activeSCard = null;
                    }
                    finally
                    {
                        // A non-zero handle here means no card object took ownership: the ATR
                        // update failed, the factory returned null, or an exception came first.
                        if (_hCardContext != IntPtr.Zero)
                        {
                            WinSCard.SCardDisconnect(_hCardContext, SCardDisposition.SCARD_LEAVE_CARD);
                        }
                        _hCardContext = IntPtr.Zero;
                    }
                }
                else
                {
                    // With no factory callback no card object can be built. The connected handle
                    // is disconnected and this code is returned to the monitor, which logs it.
                    WinSCard.SCardDisconnect(_hCardContext, SCardDisposition.SCARD_LEAVE_CARD);
                    scardRc = SCardFunctionReturnCodes.SCARD_E_UNSUPPORTED_FEATURE;
                    NLog.LogManager.GetCurrentClassLogger()?.Warn("Can not create a Smart Card instance as no event handler present.");
                }
            }
            catch (Exception exp)
            {
                string ErrStr = string.Empty;
                // An exact type match, so SCardException subclasses take the generic branch.
                // Exceptions from card creation are caught by the inner handler first, so this
                // mostly sees ones from connecting or logging.
                if (exp.GetType() == typeof(SCardException))
                {
                    scardRc = (exp as SCardException).returnCode;
                    ErrStr = "Smart Card Exception occurred: " + exp.Message;
                }
                else
                {
                    if (scardRc == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        scardRc = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
                    }
                    ErrStr = "Exception Occurred: " + exp.Message + ".";
                }
                NLog.LogManager.GetCurrentClassLogger()?.Warn(ErrStr);
            }

            return (scardRc);
        }

        /// <summary>
        /// Stores the negotiated protocol and logs it. A value outside the three known protocols is
        /// stored without a log line.
        /// </summary>
        protected void SetActiveProtocol(SCardPreferredProtocols activeProtocol)
        {
            _activeProtocol = activeProtocol;
            if (activeProtocol == SCardPreferredProtocols.SCARD_PROTOCOL_T0)
            {
                NLog.LogManager.GetCurrentClassLogger()?.Debug("Active Protocol : SCARD_PCI_T0.");
            }
            else if (activeProtocol == SCardPreferredProtocols.SCARD_PROTOCOL_T1)
            {
                NLog.LogManager.GetCurrentClassLogger()?.Debug("Active Protocol : SCARD_PCI_T1.");
            }
            else if (activeProtocol == SCardPreferredProtocols.SCARD_PROTOCOL_RAW)
            {
                NLog.LogManager.GetCurrentClassLogger()?.Debug("Active Protocol : SCARD_PCI_RAW.");
            }
        }
    }

    /// <summary>
    /// Empty apart from its default constructor.
    /// </summary>
    public class SmartCardUtils
    {
        public SmartCardUtils()
        {
        }
    }
}
