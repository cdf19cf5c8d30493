/*
 * Wraps one PC/SC card connection made through WinSCard as an abstract base. Most public
 * operations check their arguments, call a protected On* hook that a card-specific subclass
 * implements, and report any failure as a logged return code instead of throwing. The reader
 * constructor establishes a system-scope context and connects in shared mode, while the other
 * constructor adopts a card handle that is already connected. Dispose stops and joins the optional
 * worker thread before it disconnects the card and releases the context. Read and write status
 * reports go to info subscribers and are folded, through a lock-guarded count of outstanding
 * operations, into changed events when the first operation starts and the last one ends.
 * Operations that span all applets save the active applet, switch through the applet list in the
 * card features, and restore the saved applet in a finally block; a card that lists exactly one
 * applet is answered from that list without the applet hooks.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;

using NLog;

using HSUtils;
using HSWinSCard;
using SmartCardInfo;

namespace SelleMex
{
    /// <summary>
    /// Base SmartCard class. Creates a context on the supplied SmartCard reader.
    /// </summary>
    public abstract class SmartCard : ISmartCard, IDisposable
    {
        //
        // Member Variables
        //
        protected readonly SCardReaderAttribs _cardReaderAttribs;

        //
        // Protected variables
        //
        protected IntPtr _hContext   = IntPtr.Zero;
        /// <summary>
        /// Card handle, obtained from SCardConnect in the reader constructor or handed in by the
        /// other constructor. Dispose disconnects it in both cases, so the instance owns it from
        /// construction on. ResetSmartCard refuses to run while it is zero. The _hContext field
        /// above is set only by the reader constructor and stays zero otherwise.
        /// </summary>
        protected IntPtr _hCardContext;
        /// <summary>
        /// Both constructors set this to false and nothing in this class sets it to true, so
        /// IsValid only reports what a derived class stores here.
        /// </summary>
        protected bool _isValid;

        /// <summary>
        /// Number of read or write operations reported active and not yet reported INACTIVE.
        /// RaiseOnReadWriteInfoEvent fires the changed event only on the step from 0 to 1 and the
        /// step from 1 to 0. The count is read and written only under _RWIEventCounterGuard.
        /// </summary>
        protected int _RWIEventCounter = 0;
        /// <summary>
        /// This is a separate lock object from _guard, so event counting never waits on a worker
        /// start, a worker stop or Dispose.
        /// </summary>
        protected readonly object _RWIEventCounterGuard = new object();

        /// <summary>
        /// Serialises StartWorkerThread, StopWorkerThread and the thread teardown in Dispose over
        /// _workerRunning and _workerThread. WaitForWorkerStop reads _workerThread without taking
        /// it.
        /// </summary>
        protected readonly object _guard = new object();
        /// <summary>
        /// Set to true just before the thread starts and cleared by StopWorkerThread and Dispose.
        /// This flag is the only stop request the class sends, so a worker body that loops has to
        /// check it in order to end on request.
        /// </summary>
        protected bool _workerRunning = false;
        /// <summary>
        /// Holds the last thread created by StartWorkerThread. It is not cleared when the thread
        /// ends, so StopWorkerThread and WaitForWorkerStop still find it afterwards.
        /// </summary>
        protected System.Threading.Thread _workerThread = null;

        /// <summary>
        /// Makes Dispose(bool) run its teardown once. Later calls, including the finaliser after an
        /// explicit Dispose, do nothing.
        /// </summary>
        private bool _disposed = false;


        //
        // Constructors
        //
        public SmartCard(IntPtr hCardContext, SCardReaderAttribs cardReaderAttribs)
        {
            // Wraps a card handle that the caller has already connected. No context is established
            // here, so _hContext stays zero and Dispose releases none, but Dispose still
            // disconnects hCardContext. cardReaderAttribs is stored as given, null included, and
            // the properties that read it then yield null.
            _isValid = false;
            _hContext = IntPtr.Zero;
            _hCardContext     = hCardContext;
            _cardReaderAttribs = cardReaderAttribs;
        }

        /// <summary>
        /// Constructor. Establishes a context and connection to a smart card.
        /// </summary>
        /// <param name="cardReaderAttribs">SmartCard reader attributes</param>
        public SmartCard(SCardReaderAttribs cardReaderAttribs)
        {
            // Receives the protocol that SCardConnect negotiated. The value is not kept after the
            // constructor returns.
            SCardPreferredProtocols cardActiveProtocol     = 0;
            // Offers T0, T1 and raw so that SCardConnect can pick whichever of them the card
            // supports. ResetSmartCard later reconnects offering only T0 and T1.
            SCardPreferredProtocols cardReaderProtocolType = SCardPreferredProtocols.T0 |SCardPreferredProtocols.T1 | SCardPreferredProtocols.RAW;

            _isValid = false;

            // Establish the SmartCard Context
            SCardFunctionReturnCodes scardRet = WinSCard.SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out _hContext);
            // A failed context setup throws before anything is stored, so there is nothing to
            // release and the caller gets no object.
            if (scardRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
            {
                throw new SCardException("SCardEstablishContext failed", scardRet);
            }

            // Shared mode lets other applications hold the same card at the same time. A null
            // cardReaderAttribs passes a null reader name, and the outcome is whatever
            // SCardConnect reports for it.
            scardRet = WinSCard.SCardConnect(  _hContext,
                                            cardReaderAttribs?.CardReaderName,
                                            SCardShareMode.SCARD_SHARE_SHARED,
                                            cardReaderProtocolType,
                                            out _hCardContext,
                                            out cardActiveProtocol);
            // If connecting fails after the context was established, the constructor throws and
            // the caller gets no instance to dispose, so the context is released here.
            if (scardRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
            {
                WinSCard.SCardReleaseContext(_hContext);
                _hContext = IntPtr.Zero;
                throw new SCardException("SCardConnect failed", scardRet);
            }

            // The attributes are stored only after both WinSCard calls succeeded; on either
            // failure the constructor has already thrown.
            _cardReaderAttribs = cardReaderAttribs;
        }

        //
        // Destructors
        //
        ~SmartCard()
        {
            // The finaliser runs the same teardown as Dispose, including the join of the worker
            // thread and the release of both handles, because Dispose(bool) does not branch on its
            // argument.
            Dispose(false);
        }

        //
        // Public methods
        //
        public void Dispose()
        {
            // Runs the shared teardown. The finaliser may still run later, and _disposed then
            // makes it do nothing.
            Dispose(true);
        }

        /// <summary>
        /// Tears down in a fixed order. First it stops and joins the worker, then it disconnects
        /// the card with SCARD_LEAVE_CARD, so the card is neither reset nor powered down, and last
        /// it releases the context. The card handle is released before the context it was obtained
        /// through.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // The flag is cleared and the thread joined while _guard is held, also after
                // StopWorkerThread, so the handles are released only once the worker has ended. A
                // worker body must be able to finish without taking _guard, or Dispose waits on it
                // indefinitely.
                lock (_guard)
                {
                    if (_workerThread != null)
                    {
                        _workerRunning = false;
                        _workerThread.Join();
                        _workerRunning = false;
                    }
                }

                if (_hCardContext != IntPtr.Zero)
                {
                    WinSCard.SCardDisconnect(_hCardContext, SCardDisposition.SCARD_LEAVE_CARD);
                }
                // Zeroing the handle makes any later ResetSmartCard call return its
                // uninitialised-context error instead of calling WinSCard with a released handle.
                _hCardContext = IntPtr.Zero;

                // _hContext is zero when the card-handle constructor was used, so only a context
                // created by the reader constructor is released.
                if (_hContext != IntPtr.Zero)
                {
                    WinSCard.SCardReleaseContext(_hContext);
                }
                _hContext = IntPtr.Zero;
                _disposed = true;
            }
        }

        public bool IsValid
        {
            get { return _isValid; }
        }

        /// <summary>
        /// Yields null when no reader attributes were supplied, and also when they carry no card
        /// info.
        /// </summary>
        public ISCardInfo CardInfo
        {
            get { return _cardReaderAttribs?.CardInfo; }
        }

        public SCardReaderAttribs AssociatedCardReaderAttributes
        {
            get { return _cardReaderAttribs; }
        }


        /// <summary>
        /// Starts OnStartWorkerThread on a new thread unless the flag says a worker is running. The
        /// whole check-and-create runs under _guard, so two callers cannot both start a thread. The
        /// flag is set before Start, so the new thread sees it true from its first instruction
        /// unless a stop has already been requested. When the flag is already set, the method logs
        /// a warning and returns ERROR_ALREADY_EXISTS.
        /// </summary>
        public virtual CommonReturnCode StartWorkerThread()
        {
            var returnCode = CommonReturnCode.OK;

            try
            {
                lock (_guard)
                {
                    if ( _workerRunning == false)
                    {
                        _workerRunning = true;
                        // Replaces any earlier thread object, so WaitForWorkerStop and Dispose
                        // join only the newest thread.
                        _workerThread  = new System.Threading.Thread(this.OnStartWorkerThread);
                        if (_workerThread == null)
                        {
                            throw new CommonException("Failed to create worker thread object", CommonReturnCode.ERROR_NO_SYSTEM_RESOURCES);
                        }
                        _workerThread.Start();
                        returnCode = CommonReturnCode.OK;
                    }
                    else
                    {
                        Logger logger = LogManager.GetCurrentClassLogger();
                        logger?.Warn("Worker thread is already executing.");
                        returnCode = CommonReturnCode.ERROR_ALREADY_EXISTS;
                    }
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                // The type test is an exact comparison. Only CommonException itself supplies its
                // own code; any type derived from it takes the generic branch like every other
                // exception.
                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception Occurred: " + e.Message;
                }
                else
                {
                    // A code that was already set before the failure is kept; only an OK code is
                    // replaced with ERROR_EXCEPTION.
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception Occurred: " + e.Message + ".";
                }

                // No thread was started when Start or the thread creation failed, so clearing the
                // flag lets a later call try again.
                _workerRunning = false;

                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            }
            return returnCode;
        }
        
        /// <summary>
        /// Only requests a stop, by clearing the flag, and returns at once. A caller that needs the
        /// thread gone follows this call with WaitForWorkerStop. ERROR_NO_THREAD means
        /// StartWorkerThread never created a thread; once one was created, this returns OK even
        /// after that thread has ended.
        /// </summary>
        public virtual CommonReturnCode StopWorkerThread()
        {
            var returnCode = CommonReturnCode.OK;

            try
            {
                // Runs under _guard so that the stop request cannot interleave with a start that
                // is in progress.
                lock (_guard)
                {
                    if (_workerThread != null)
                    {
                        _workerRunning = false;
                        returnCode     = CommonReturnCode.OK;
                    }
                    else
                    {
                        returnCode = CommonReturnCode.ERROR_NO_THREAD;
                    }
                }
            }
            catch(Exception e)
            {
                // A failure still clears the flag, so the worker is asked to stop anyway.
                returnCode = CommonReturnCode.ERROR_EXCEPTION;
                _workerRunning = false;

                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(String.Format("Exception occurred in startCardReaderMonitor - {0}", e));
            }
            return returnCode;
        }

        /// <summary>
        /// Blocks with no timeout until the last started worker ends, and returns at once if it has
        /// already ended. It takes no lock, so it can be called while another thread holds _guard.
        /// Join on a thread whose Start failed throws, and that case lands in the catch as
        /// ERROR_NO_THREAD.
        /// </summary>
        public virtual CommonReturnCode WaitForWorkerStop()
        {
            var returnCode = CommonReturnCode.OK;

            try
            {
                if (_workerThread != null)
                {
                    _workerThread.Join();
                    returnCode = CommonReturnCode.OK;
                }
                else
                {
                    returnCode = CommonReturnCode.ERROR_NO_THREAD;
                }
            }
            catch(Exception e)
            {
                returnCode = CommonReturnCode.ERROR_NO_THREAD;

                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(String.Format("Exception occurred whilst waiting for thread to join - {0}", e));
            }
            return returnCode;
        }

        /// <summary>
        /// Body of the worker thread. The base does nothing, so the thread ends at once unless a
        /// derived class overrides this method. An override runs on the new thread, not on the
        /// caller's, and should return once _workerRunning turns false, because Dispose joins it
        /// without a timeout.
        /// </summary>
        protected virtual void OnStartWorkerThread()
        {
        }
        //
        // Observers
        //
        public virtual void RaiseOnReadWriteInfoEvent(SmartCardReadWriteState rwEvent, string infoString)
        {

            // Every event reaches the info subscribers unfiltered, before any counting and outside
            // the lock.
            if (_OnReadWriteInfo != null)
            {
                _OnReadWriteInfo(rwEvent, infoString);
            }

            // The branches test flags in a fixed order, so a value that carries both an active bit
            // and INACTIVE counts as activity. Example: ACTIVEREAD fires Changed and makes the
            // count 1. An overlapping ACTIVEWRITE makes it 2 with no event. The first INACTIVE
            // brings it back to 1 silently, and the second brings it to 0 and fires Changed again.
            if ((rwEvent & SmartCardReadWriteState.ACTIVEREAD) == SmartCardReadWriteState.ACTIVEREAD ||
                            (rwEvent & SmartCardReadWriteState.ACTIVEWRITE) == SmartCardReadWriteState.ACTIVEWRITE)
            {
                // Changed handlers run while the counter lock is held, so a handler that waits on
                // another thread which is raising an event here blocks that thread. The same
                // thread may re-enter, because C# locks are reentrant.
                lock (_RWIEventCounterGuard)
                {
                    if (_RWIEventCounter == 0 && _OnReadWriteChanged != null)
                    {
                        _OnReadWriteChanged(rwEvent, infoString);
                    }
                    // The count is incremented after the check, so only the first of several
                    // overlapping operations fires Changed.
                    _RWIEventCounter++;
                }
            }
            else if ((rwEvent & SmartCardReadWriteState.INACTIVE) == SmartCardReadWriteState.INACTIVE)
            {
                lock (_RWIEventCounterGuard)
                {
                    // Each INACTIVE is meant to pair with one earlier ACTIVEREAD or ACTIVEWRITE.
                    // Changed fires only when the last outstanding operation ends. An INACTIVE with
                    // none outstanding, such as one after NOCARD, INVALID or ERROR reset the
                    // counter, changes nothing.
                    if (_RWIEventCounter > 0)
                    {
                        _RWIEventCounter--;
                        if (_RWIEventCounter == 0 && _OnReadWriteChanged != null)
                        {
                            _OnReadWriteChanged(rwEvent, infoString);
                        }
                    }
                }
            }
            else if ((rwEvent & SmartCardReadWriteState.NOCARD) == SmartCardReadWriteState.NOCARD)
            {
                // Card removal, an invalid card, an error, and any state that matches none of the
                // tested flags all end every outstanding operation at once. The count drops to 0
                // and Changed fires, even when the count was already 0.
                lock (_RWIEventCounterGuard)
                {
                    _RWIEventCounter = 0;
                    if (_OnReadWriteChanged != null)
                    {
                        _OnReadWriteChanged(rwEvent, infoString);
                    }
                }
            }
            else if ((rwEvent & SmartCardReadWriteState.INVALID) == SmartCardReadWriteState.INVALID)
            {
                lock (_RWIEventCounterGuard)
                {
                    _RWIEventCounter = 0;
                    if (_OnReadWriteChanged != null)
                    {
                        _OnReadWriteChanged(rwEvent, infoString);
                    }
                }
            }
            else if ((rwEvent & SmartCardReadWriteState.ERROR) == SmartCardReadWriteState.ERROR)
            {
                lock (_RWIEventCounterGuard)
                {
                    _RWIEventCounter = 0;
                    if (_OnReadWriteChanged != null)
                    {
                        _OnReadWriteChanged(rwEvent, infoString);
                    }
                }
            }
            else
            {
                // Values that carry none of the tested flags are also reported as changes and also
                // reset the count.
                lock (_RWIEventCounterGuard)
                {
                    _RWIEventCounter = 0;
                    if (_OnReadWriteChanged != null)
                    {
                        _OnReadWriteChanged(rwEvent, infoString);
                    }
                }
            }
        }
        
        /// <summary>
        /// Can be called from outside the class after the reader attributes have been refreshed.
        /// ResetSmartCard refreshes the attributes and raises OnCardReset, not this event.
        /// </summary>
        public virtual void RaiseOnUpdateAttributesEvent()
        {
            if (_OnUpdatedAttributes != null)
            {
                _OnUpdatedAttributes();
            }
        }

        //
        // Protected methods
        //
        protected virtual CommonReturnCode OnGetATRString(out string outATR)
        {
            // Base answer when no ATR is cached: an empty string and CKR_TOKEN_NOT_PRESENT. GetATR
            // passes both to its caller unless a derived class overrides this method.
            outATR = string.Empty;
            return CommonReturnCode.CKR_TOKEN_NOT_PRESENT;
        }

        //
        // Member variables
        //
        protected event OnCardResetDelegate                 _OnSmartCardReset;
        /// <summary>
        /// Backing events. Subscribers join through the public virtual events below, whose add and
        /// remove accessors only forward to these fields. The raise methods and ResetSmartCard
        /// invoke these fields directly.
        /// </summary>
        protected event OnCardReadWriteStatusInfoDelegate   _OnReadWriteInfo;
        protected event OnCardReadWriteStatusChangedDelegate _OnReadWriteChanged;
        protected event OnUpdatedAttributesDelegate         _OnUpdatedAttributes;

        
        /// <summary>
        /// A derived class can override add and remove, but the raise methods in this class invoke
        /// only the backing fields.
        /// </summary>
        public virtual event OnCardResetDelegate OnCardReset
        {
            add
            {
                _OnSmartCardReset += value;
            }

            remove
            {
                _OnSmartCardReset -= value;
            }
        }
        public virtual event OnCardReadWriteStatusInfoDelegate OnCardReadWriteStatusInfo
        { 
            add
            {
                _OnReadWriteInfo += value;
            }

            remove
            {
                _OnReadWriteInfo -= value;
            }
        }
        public virtual event OnCardReadWriteStatusChangedDelegate OnCardReadWriteStatusChanged
        { 
            add
            {
                _OnReadWriteChanged += value;
            }

            remove
            {
                _OnReadWriteChanged -= value;
            }
        }
        public virtual event OnUpdatedAttributesDelegate OnUpdatedAttributes
        { 
            add
            {
                _OnUpdatedAttributes += value;
            }

            remove
            {
                _OnUpdatedAttributes -= value;
            }
        }

        /// <summary>
        /// Card-specific lifecycle steps left entirely to derived classes. Nothing in this class
        /// calls them, so the order in which they run is set by the caller.
        /// </summary>
        public abstract CommonReturnCode Initialize();

        public abstract CommonReturnCode Unitialize();

        public abstract CommonReturnCode Update();

        /// <summary>
        /// The protected On* hooks below do the work on the card. Each public wrapper of the same
        /// name checks its arguments, calls one hook, and turns exceptions and non-OK codes into a
        /// logged return code. A hook may therefore either return a failure code or throw a
        /// CommonException that carries one.
        /// </summary>
        protected abstract CommonReturnCode OnGetCardHolderAuthenticationCertificate(out byte[] outCertificateData);

        protected abstract CommonReturnCode OnGetCardHolderAuthenticationCertificate(out X509Certificate2 outAuthCertificate);

        protected abstract CommonReturnCode OnGetDigitalSigningCertificate(out byte[] outCertificateData);

        protected abstract CommonReturnCode OnGetDigitalSigningCertificate(out X509Certificate2 outSigningCertificate);

        protected abstract CommonReturnCode OnGetCardEncryptionCertificate(out byte[] outCertificateData);

        protected abstract CommonReturnCode OnGetCardEncryptionCertificate(out X509Certificate2 outAuthCertificate);

        protected abstract CommonReturnCode OnGetCardAuthenticationCertificate(out byte[] outCertificateData);

        protected abstract CommonReturnCode OnGetCardAuthenticationCertificate(out X509Certificate2 outAuthCertificate);

        /// <summary>
        /// Consulted only when the card features list no applets or several. A card that lists
        /// exactly one applet never reaches these two hooks through GetActiveApplet or
        /// SetActiveApplet.
        /// </summary>
        protected abstract CommonReturnCode OnGetActiveApplet(out IAppletInfo outAppletInfo);

        protected abstract CommonReturnCode OnSetActiveApplet(IAppletInfo appletInfo);

        protected abstract CommonReturnCode OnGetSerialNumber(out string cardSerialNo);

        protected abstract CommonReturnCode OnGetCardUniqueReferenceData(out byte[] outReferenceData);

        protected abstract CommonReturnCode OnEnumerateAssociatedAppletContent(out List<string> outAssociationLabels);

        /// <summary>
        /// Receives arguments that CreateKeyPairAndCSR has already checked, and returns the CSR
        /// text, which the wrapper then reformats. The requested CSR format is not passed to the
        /// hook.
        /// </summary>
        protected abstract CommonReturnCode OnCreateKeyPairAndCSR(string associationLabel, string userPin, SmartCardKeyPairType keyPairType, UInt32 keySize, string CDN, out string CSR);

        protected abstract CommonReturnCode OnDeleteAllAssociatedAppletContent(string userPin);

        protected abstract CommonReturnCode OnDeleteAssociatedAppletContentByAssociationLabel(string associationLabel, string userPin);

        protected abstract CommonReturnCode OnGetCertificateByAssociationLabel(string associationLabel, out byte[] certificateData, out string subjectBuffer);

        protected abstract CommonReturnCode OnGetCertificateByAssociationLabel(string associationLabel, out byte[] certificateData);

        protected abstract CommonReturnCode OnGetCertificateByAssociationLabel(string associationLabel, out X509Certificate2 outCertificate);

        protected abstract CommonReturnCode OnImportCertificate(string associationLabel, string userPin, SmartCardCertType certType, Byte[] certData);

        protected abstract CommonReturnCode OnMoveReservedAssociatedContentToLive(string userPin);

        /// <summary>
        /// retries arrives as -1 from ValidatePin. The hook may overwrite it, and ValidatePin hands
        /// back whatever value it holds at the end.
        /// </summary>
        protected abstract CommonReturnCode OnValidateSmartCardPin(SmartCardUserType userType, string pinNumber, ref int retries);

        protected abstract CommonReturnCode OnChangeUserPin(string currentPin, string newPin);

        protected abstract CommonReturnCode OnChangeAdminPin(string currentPin, string newPin);

        protected abstract CommonReturnCode OnChangeAdminPin(byte[] currentPin, byte[] newPin);

        protected abstract CommonReturnCode OnUnblockUserPin(string adminPin, string unblockPin);

        protected abstract CommonReturnCode OnUnblockUserPin(byte[] adminPin, byte[] unblockPin);

        protected abstract CommonReturnCode OnLockUserPin();

        /// <summary>
        /// These three hooks report through their own result enums rather than CommonReturnCode,
        /// and each wrapper treats one value of its enum as failure.
        /// </summary>
        protected abstract SmartCardContentValidity OnCheckContentValidity();

        protected abstract SmartCardCacheClearance.SCardCacheClearResult OnCacheClearance(string pinNumber);

        protected abstract SmartCardRepairDetails.SmartCardRepairStatus OnRepairSmartCard(string pinNumber);

        /// <summary>
        /// Reconnects the existing card handle with the given disposition. By default it then
        /// refreshes the reader attributes through the handle and raises OnCardReset with the same
        /// disposition and handle. A failed SCardReconnect is logged as a warning and sets
        /// RETURN_SCARD_ERROR, but it does not stop the refresh or the event. Without a card handle
        /// the method returns ERROR_NO_THREAD.
        /// </summary>
        public CommonReturnCode ResetSmartCard(SCardDisposition operation, bool updateCardAttributes = true)
        {
            var returnCode = CommonReturnCode.OK;

            // Out value of SCardReconnect; the negotiated protocol is not used afterwards.
            IntPtr activeProtocol = IntPtr.Zero;

            try
            {
                if (_hCardContext == IntPtr.Zero)
                {
                    throw new CommonException("Smart Card Context not initialized", CommonReturnCode.ERROR_NO_THREAD);
                }

                // Offers only T0 and T1, whereas the constructor also offers raw. operation is
                // passed as the initialisation action, so SCARD_LEAVE_CARD reconnects without
                // resetting the card.
                SCardFunctionReturnCodes scardRet = WinSCard.SCardReconnect(_hCardContext, SCardShareMode.SCARD_SHARE_SHARED, (UInt32)(SCardPreferredProtocols.T0 | SCardPreferredProtocols.T1), (UInt32)operation, out activeProtocol);
                if (scardRet != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    Logger logger = LogManager.GetCurrentClassLogger();
                    // The SCardException is built here only to turn the return code into readable
                    // text for the log.
                    logger?.Warn("SCardReconnect failed. Error Code: " + new SCardException(scardRet).Message);
                    returnCode = CommonReturnCode.RETURN_SCARD_ERROR;
                }

                if (updateCardAttributes == true)
                {
                    // The refresh is skipped when the caller passes false. A null attributes
                    // object is skipped silently.
                    _cardReaderAttribs?.UpdateAttribs(_hCardContext);
                }

                // Subscribers receive the handle itself and run on the calling thread, within this
                // try block.
                if (_OnSmartCardReset != null)
                {
                    _OnSmartCardReset(operation, _hCardContext);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;

                // Example of how the code is kept: a failed reconnect sets RETURN_SCARD_ERROR. If
                // UpdateAttribs or a handler then throws an exception other than CommonException,
                // that code stays, because only an OK code is replaced with ERROR_EXCEPTION.
                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }

                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            };

            return returnCode;
        }

        //
        // Basic Functionality
        //
        public string SmartCardReaderName
        {
            get { return _cardReaderAttribs?.CardReaderName; }
        }

        /// <summary>
        /// Returns the applet by one of two routes. When the card features list no applets, or more
        /// than one, the derived hook asks the card. When exactly one is listed, it is returned
        /// without touching the card. Any exception leaves outAppletInfo null.
        /// </summary>
        public CommonReturnCode GetActiveApplet(out IAppletInfo outAppletInfo)
        {
            var returnCode = CommonReturnCode.OK;
            
            IAppletInfo appletInfo = null;

            try
            {    
                // If the attributes, card info, features or definition is null, the
                // null-conditional chain makes the first test true. In the second test a null
                // chain compares as false, so Count > 1 counts only a real list. Example: with 3
                // applets listed the hook is called; with 1 listed, Applets[0] is returned.
                if (_cardReaderAttribs?.CardInfo?.CardFeatures?.ActiveAppletDefinition?.Applets == null ||
                    _cardReaderAttribs?.CardInfo?.CardFeatures?.ActiveAppletDefinition?.Applets.Count > 1)
                {
                    returnCode = OnGetActiveApplet(out appletInfo);
                }
                else
                {
                    // An empty but non-null list also takes this path.
                    appletInfo = _cardReaderAttribs.CardInfo.CardFeatures?.ActiveAppletDefinition?.Applets[0];
                }
            }
            catch (Exception e)
            {
                appletInfo = null;

                string msg = string.Empty;

                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            }
            finally
            {
                // The out value is assigned in finally, so it is set on every path and is null
                // after a failure.
                outAppletInfo = appletInfo;
            }

            return returnCode;
        }

        /// <summary>
        /// Switches the card's applet only when several applets are listed or none are known. When
        /// exactly one is listed there is nothing to switch, so the method returns OK without
        /// calling the hook and without comparing appletInfo to that applet.
        /// </summary>
        public CommonReturnCode SetActiveApplet(IAppletInfo appletInfo)
        {
            var returnCode = CommonReturnCode.OK;

            try
            {    
                // Uses the same test as GetActiveApplet, so for a given card both methods take the
                // same route.
                if (_cardReaderAttribs?.CardInfo?.CardFeatures?.ActiveAppletDefinition?.Applets == null ||
                    _cardReaderAttribs?.CardInfo?.CardFeatures?.ActiveAppletDefinition?.Applets.Count > 1)
                {
                    returnCode = OnSetActiveApplet(appletInfo);
                }
                else
                {
                    IAppletInfo curAppletInfo = _cardReaderAttribs.CardInfo.CardFeatures.ActiveAppletDefinition.Applets[0];
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }

                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            };

            return returnCode;
        }

        /// <summary>
        /// Prefers the ATR string cached on the reader attributes. Only when that string is null,
        /// empty or whitespace is the hook asked. A failing hook yields an empty ATR together with
        /// the hook's code.
        /// </summary>
        public CommonReturnCode GetATR(out string outATR)
        {
            var returnCode = CommonReturnCode.OK;

            string csATRValue = string.Empty;

            try
            {
                if (String.IsNullOrWhiteSpace(_cardReaderAttribs?.ATRString))
                {
                    returnCode = OnGetATRString(out csATRValue);
                    if (returnCode != CommonReturnCode.OK)
                    {
                        throw new CommonException("OnGetATRString failed", returnCode);
                    }
                }
                else
                {
                    csATRValue = _cardReaderAttribs?.ATRString;
                }
            }
            catch (Exception e)
            {
                csATRValue = String.Empty;
                string msg = string.Empty;
                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }

                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            }
            finally
            {
                outATR = csATRValue;
            }
            return returnCode;
        }

        /// <summary>
        /// Passes the call straight to the hook. A non-OK code is logged and returned with an empty
        /// serial number instead of whatever the hook produced.
        /// </summary>
        public CommonReturnCode GetSerialNumber(out string outCardSerialNo)
        {
            var returnCode = CommonReturnCode.OK;

            var serialNumber = string.Empty;

            try
            {
                returnCode = OnGetSerialNumber(out serialNumber);
                if (returnCode != CommonReturnCode.OK)
                {
                    throw new CommonException("OnGetSmartCardSerialNumber failed", returnCode);
                }
            }
            catch (Exception e)
            {
                serialNumber = String.Empty;
                string msg = string.Empty;
                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }

                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            }
            finally
            {
                outCardSerialNo = serialNumber;
            }
            return returnCode;
        }

        /// <summary>
        /// Same shape as GetSerialNumber, except that a failure yields a null array rather than an
        /// empty value.
        /// </summary>
        public CommonReturnCode GetCardUniqueReferenceData(out byte[] outReferenceData)
        {
            Byte[] referenceData = null;

            var returnCode = CommonReturnCode.OK;

            try
            {
                returnCode = OnGetCardUniqueReferenceData(out referenceData);
                if (returnCode != CommonReturnCode.OK)
                {
                    throw new CommonException("OnGetCardUniqueReferenceData failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                referenceData = null;
                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }

                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            }
            finally
            {
                outReferenceData = referenceData;
            }

            return returnCode;
        }

        /// <summary>
        /// Lists the association labels in the currently active applet only. The applet is looked
        /// up first so that the error text can name it, and a failed lookup stops before the hook
        /// runs. CKR_TOKEN_NOT_RECOGNIZED is returned unlogged together with the hook's labels, so
        /// callers have to check for it as well as for OK.
        /// </summary>
        public CommonReturnCode EnumerateAssociatedAppletContent(out List<string> outAssociationLabels)
        {
            var returnCode = CommonReturnCode.OK;

            List<string> associationLabels = null;

            IAppletInfo currentAppletInfo = null;

            try
            {
                returnCode = GetActiveApplet(out currentAppletInfo);
                if (returnCode != CommonReturnCode.OK)
                {
                    throw new CommonException("Failed to obtain active Smart Card Applet", returnCode);
                }

                returnCode = OnEnumerateAssociatedAppletContent(out associationLabels);
                if (returnCode != CommonReturnCode.OK &&
                    returnCode != CommonReturnCode.CKR_TOKEN_NOT_RECOGNIZED)
                {
                    throw new CommonException("Failed to enumerate Smart Card Content on '" +
                        currentAppletInfo.Name + "'", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                // Any failure discards the labels, so outAssociationLabels is null rather than a
                // partial list.
                associationLabels = null;

                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            }
            finally
            {
                outAssociationLabels = associationLabels;
            }

            return returnCode;
        }

        /// <summary>
        /// Walks every listed applet. It saves the active applet, switches to each applet in list
        /// order, collects its labels as one (applet, labels) pair, and restores the saved applet
        /// in finally. The first failure to switch or enumerate stops the walk and discards every
        /// pair gathered so far.
        /// </summary>
        public CommonReturnCode EnumerateAllAssociatedCardContent(out List<KeyValuePair<IAppletInfo, List<string>>> outAppletAssociationLabels)
        {
            var returnCode = CommonReturnCode.OK;

            List<string> associationLabels = null;

            List<KeyValuePair<IAppletInfo, List<string >>> appletAssociationLabels = null;
            IAppletInfo savedAppletInfo = null;

            outAppletAssociationLabels = null;

            // Becomes true from the second applet onward, once a first pair has been stored.
            bool partialContent = false;

            try
            {
                returnCode = GetActiveApplet(out savedAppletInfo);
                if (returnCode != CommonReturnCode.OK)
                {
                    throw new CommonException("Failed to obtain active Smart Card Applet", returnCode);
                }

                // A null applet list cannot be enumerated. foreach then throws
                // NullReferenceException, and the method ends with ERROR_EXCEPTION and a null
                // result.
                foreach (var item in _cardReaderAttribs?.CardInfo?.CardFeatures?.ActiveAppletDefinition?.Applets)
                {
                    returnCode = SetActiveApplet(item);
                    if (returnCode != CommonReturnCode.OK)
                    {
                        throw new CommonException("Failed to set active Smart Card Applet to '" + item.Name + "'", returnCode);
                    }

                    // Tolerates CKR_TOKEN_NOT_RECOGNIZED in the same way as
                    // EnumerateAssociatedAppletContent, so the applet still gets a pair with
                    // whatever labels came back.
                    returnCode = EnumerateAssociatedAppletContent(out associationLabels);
                    if (returnCode != CommonReturnCode.OK &&
                        returnCode != CommonReturnCode.CKR_TOKEN_NOT_RECOGNIZED)
                    {
                        throw new CommonException("Failed to delete all associated Smart Card Content from '" + item.Name + "'", returnCode);
                    }

                    if (appletAssociationLabels != null)
                    {
                        partialContent = true;
                    }

                    // Example with applets A and B. If only A is not recognised, its code is
                    // overwritten by the switch to B, and B's OK stands. If B is not recognised,
                    // partialContent is already true and the code becomes OK. Only a single listed
                    // applet that is not recognised returns CKR_TOKEN_NOT_RECOGNIZED.
                    if (returnCode == CommonReturnCode.CKR_TOKEN_NOT_RECOGNIZED &&
                        partialContent == true)
                    {
                        returnCode = CommonReturnCode.OK;
                    }

                    if (appletAssociationLabels == null)
                    {
                        appletAssociationLabels = new List<KeyValuePair<IAppletInfo, List<string >>>();
                    }

                    appletAssociationLabels.Add(new KeyValuePair<IAppletInfo, List<string >>(item, associationLabels));
                }
    
            }
            catch (Exception e)
            {
                appletAssociationLabels = null;
                string msg = string.Empty;

                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            }
            finally
            {
                // The result is handed out before the restore, so a failed restore can change the
                // return code but not the pairs.
                outAppletAssociationLabels = appletAssociationLabels;
                if (savedAppletInfo != null)
                {
                    CommonReturnCode tmpCode = SetActiveApplet(savedAppletInfo);
                    if (tmpCode != CommonReturnCode.OK)
                    {
                        Logger logger = LogManager.GetCurrentClassLogger();
                        logger?.Error("Failed to reset current applet to '" + savedAppletInfo.Name + "'");
                        // A restore failure replaces only an OK code, so an earlier, more specific
                        // error is kept.
                        if (returnCode == CommonReturnCode.OK)
                        {
                            returnCode = tmpCode;
                        }
                    }
                }
            }
            return returnCode;
        }

        /// <summary>
        /// Checks every argument, has the hook generate the key pair and the CSR on the card, then
        /// rewrites the CSR text into the requested format. A bad argument stops the call before
        /// the hook runs. Any failure returns an empty CSR together with the matching code.
        /// </summary>
        public CommonReturnCode CreateKeyPairAndCSR(string associationLabel, string userPin, SmartCardKeyPairType keyPairType, UInt32 keySize, string CDN, CSRFormat format, out string CSR)
        {
            var returnCode   = CommonReturnCode.OK;

            string retCSR = string.Empty;
            
            try
            {
                if(String.IsNullOrWhiteSpace(associationLabel))
                {
                    throw new CommonException("The associationLabel argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                if(String.IsNullOrWhiteSpace(userPin))
                {
                    throw new CommonException("The userPin argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                if (keyPairType == SmartCardKeyPairType.SCARD_KEY_PAIR_TYPE_NONE)
                {
                    throw new CommonException("The keyPairType argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                // Accepts any multiple of 1024, zero included. Example: 2048 passes, while 1536
                // gives 1536 % 1024 = 512 and is rejected. Any upper limit is left to the hook.
                if ((keySize % 1024) != 0)
                {
                    throw new CommonException("The KeySize argument is invalid. Must be divisible by 1024", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                if (string.IsNullOrWhiteSpace(CDN))
                {
                    throw new CommonException("The CDN argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }
              
                // UNKNOWN is rejected. Any other format value that the two branches below do not
                // handle returns the hook's text unchanged.
                if (format == CSRFormat.UNKNOWN)
                {
                    throw new CommonException("The CSR format argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                returnCode = OnCreateKeyPairAndCSR(associationLabel, userPin, keyPairType, keySize, CDN, out retCSR);
                if (returnCode != CommonReturnCode.OK)
                {
                    throw new CommonException("OnCreateKeyPairAndCSR failed", returnCode);
                }

                // Format the CSR as requested
                if(format == CSRFormat.BASE64STRING)
                {
                    // Strips both PEM headers and every line break, leaving the base64 body on a
                    // single line. The headers are matched exactly as the resource strings hold
                    // them.
                    retCSR = retCSR.Replace(SmartCardAPIResource.CSR_BEGIN_HEADER, "");
                    retCSR = retCSR.Replace(SmartCardAPIResource.CSR_END_HEADER, "");
                    retCSR = retCSR.Replace("\n", "");
                    retCSR = retCSR.Replace("\r", "");
                }
                else if(format == CSRFormat.PKCS10)
                {
                    // Splitting on '\n' tells a one-line body from one that is already wrapped. A
                    // CSR that contains any '\n' keeps its own line layout.
                    var formattedLines = retCSR.Split(new[] {'\n'});
                    if(formattedLines.Length <= 1)
                    {
                    	// Inserts '\n' after each run of 64 characters. Example: a 130-character
                    	// body becomes 64 characters, '\n', 64 characters, '\n', 2 characters. A
                    	// 128-character body already ends with '\n', so no extra break is added
                    	// before the end header.
                    	retCSR = System.Text.RegularExpressions.Regex.Replace(retCSR, ".{64}", "$0\n");
                    }

                    // The header checks use Contains, so a header that is already present anywhere
                    // in the text is not added twice.
                    if(retCSR.Contains(SmartCardAPIResource.CSR_BEGIN_HEADER) == false)
                    {
                    	retCSR = SmartCardAPIResource.CSR_BEGIN_HEADER + "\n" + retCSR;
                    }

                    if(retCSR.Contains(SmartCardAPIResource.CSR_END_HEADER) == false)
                    {
                        // Makes sure the end header starts on its own line and that the finished
                        // text ends with a line break.
                        if (retCSR[retCSR.Length - 1] != '\n')
                        {
                            retCSR = retCSR + "\n";
                        }
                        retCSR += SmartCardAPIResource.CSR_END_HEADER + "\n";
                    }
                }
            }
            catch (Exception e)
            {
                // A failure that happens after the hook succeeded, for example during
                // reformatting, also discards the CSR.
                retCSR = string.Empty;
                string msg = string.Empty;

                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            }
            finally
            {
                CSR = retCSR;
            }


            return returnCode;
        }

        /// <summary>
        /// Empties every listed applet in list order, switching to each one and deleting all of its
        /// associated content with the same PIN, then restores the previously active applet in
        /// finally. The first failure stops the loop, so applets earlier in the list are already
        /// emptied and later ones are left untouched.
        /// </summary>
        public CommonReturnCode DeleteAllAssociatedCardContent(string userPin)
        {
            var returnCode = CommonReturnCode.OK;

            IAppletInfo savedAppletInfo = null;

            try
            {
                // The PIN is checked here as well as in DeleteAllAssociatedAppletContent, so a
                // blank PIN fails before the active applet is read or changed.
                if (String.IsNullOrWhiteSpace(userPin))
                {
                    throw new CommonException("The userPin argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                returnCode = GetActiveApplet(out savedAppletInfo);
                if (returnCode != CommonReturnCode.OK)
                {
                    throw new CommonException("Failed to obtain active Smart Card Applet", returnCode);
                }

                // As in EnumerateAllAssociatedCardContent, a null applet list makes foreach throw,
                // and the call returns ERROR_EXCEPTION after the restore step.
                foreach (var item in _cardReaderAttribs?.CardInfo?.CardFeatures?.ActiveAppletDefinition?.Applets)
                {
                    returnCode = SetActiveApplet(item);
                    if (returnCode != CommonReturnCode.OK)
                    {
                        throw new CommonException("Failed to set active Smart Card Applet to '" + item.Name + "'", returnCode);
                    }

                    returnCode = DeleteAllAssociatedAppletContent(userPin);
                    if (returnCode != CommonReturnCode.OK)
                    {
                        throw new CommonException("Failed to delete all associated Smart Card Content from '" + item.Name + "'", returnCode);
                    }
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;

                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            }
            finally
            {
                // When the PIN check or the lookup failed, savedAppletInfo is still null and
                // nothing was switched, so there is nothing to restore.
                if (savedAppletInfo != null)
                {
                    CommonReturnCode tmpCode = SetActiveApplet(savedAppletInfo);
                    if (tmpCode != CommonReturnCode.OK)
                    {
                        Logger logger = LogManager.GetCurrentClassLogger();
                        logger?.Error("Failed to reset current applet to '" + savedAppletInfo.Name + "'");
                        if (returnCode == CommonReturnCode.OK)
                        {
                            returnCode = tmpCode;
                        }
                    }
                }
            }
            return returnCode;
        }

        /// <summary>
        /// Deletes all associated content of the currently active applet only.
        /// DeleteAllAssociatedCardContent calls it once per applet after switching to that applet.
        /// </summary>
        public CommonReturnCode DeleteAllAssociatedAppletContent(string userPin)
        {
            var returnCode   = CommonReturnCode.OK;
            
            try
            {                
                if(String.IsNullOrWhiteSpace(userPin))
                {
                    throw new CommonException("The userPin argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                returnCode = OnDeleteAllAssociatedAppletContent(userPin);
                if (returnCode != CommonReturnCode.OK)
                {
                    throw new CommonException("OnDeleteAllAssociatedAppletContent failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }

                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            };

            return returnCode;
        }

        /// <summary>
        /// Deletes the content stored under one label in the active applet. Both the label and the
        /// PIN must be non-blank before the hook runs.
        /// </summary>
        public CommonReturnCode DeleteAssociatedAppletContentByAssociationLabel(string associationLabel, string userPin)
        {
            var returnCode   = CommonReturnCode.OK;
            
            try
            {                
                if(String.IsNullOrWhiteSpace(associationLabel))
                {
                    throw new CommonException("The associationLabel argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                if(String.IsNullOrWhiteSpace(userPin))
                {
                    throw new CommonException("The userPin argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                returnCode = OnDeleteAssociatedAppletContentByAssociationLabel(associationLabel, userPin);
                if (returnCode != CommonReturnCode.OK)
                {
                    throw new CommonException("OnDeleteAssociatedAppletContentByAssociationLabel failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;

                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            };

            return returnCode;
        }

        /// <summary>
        /// Validates the arguments and forwards an import into the active applet under
        /// associationLabel. certData is checked only for null, so an empty array reaches the hook.
        /// </summary>
        public CommonReturnCode ImportCertificate(string associationLabel, string userPin, SmartCardCertType certType, Byte[] certData)
        {
            var returnCode   = CommonReturnCode.OK;
            
            try
            {
                if(String.IsNullOrWhiteSpace(associationLabel))
                {
                    throw new CommonException("The associationLabel argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                if(String.IsNullOrWhiteSpace(userPin))
                {
                    throw new CommonException("The userPin argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                if(certType == SmartCardCertType.SCARD_CERT_NONE)
                {
                    throw new CommonException("The certType argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                if(certData == null)
                {
                    throw new CommonException("The certData argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                returnCode = OnImportCertificate(associationLabel, userPin, certType, certData);
                if (returnCode != CommonReturnCode.OK)
                {
                    throw new CommonException("OnImportCertificate failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;

                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }

                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            };

            return returnCode;
        }

        /// <summary>
        /// Hands the PIN to the hook that moves the reserved content to live. Only OK counts as
        /// success.
        /// </summary>
        public CommonReturnCode MoveReservedAssociatedContentToLive(string userPin)
        {
            var returnCode   = CommonReturnCode.OK;
            
            try
            {
                if(String.IsNullOrWhiteSpace(userPin))
                {
                    throw new CommonException("The Pin Number argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                returnCode = OnMoveReservedAssociatedContentToLive(userPin);
                if (returnCode != CommonReturnCode.OK)
                {
                    throw new CommonException("OnMoveReservedAssociatedContentToLive failed", CommonReturnCode.RETURN_SCARD_ERROR);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    msg = "Exception occurred: " + e.Message + ".";
                }
                // The catch takes no code from the exception. A failing hook's own code is already
                // in returnCode and is the one returned, while a blank PIN, rejected while
                // returnCode is still OK, is returned as ERROR_EXCEPTION.
                if (returnCode == CommonReturnCode.OK)
                {
                    returnCode = CommonReturnCode.ERROR_EXCEPTION;
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            };

            return returnCode;
        }

        /// <summary>
        /// The strictest of the three overloads: any code other than OK is an error, and both
        /// outputs then come back null.
        /// </summary>
        public CommonReturnCode GetCertificateByAssociationLabel(string associationLabel, out byte[] outCertificateData, out string outSubjectBuffer)
        {
            var returnCode   = CommonReturnCode.OK;

            byte[] retCertificateData = null;
            string retSubjectBuffer   = null;

            try
            {
                if(String.IsNullOrWhiteSpace(associationLabel))
                {
                    throw new CommonException("The associationLabel argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                returnCode = OnGetCertificateByAssociationLabel(associationLabel, out retCertificateData, out retSubjectBuffer);
                if (returnCode != CommonReturnCode.OK)
                {
                    throw new CommonException("OnGetCertificateByAssociationLabel failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                retCertificateData = null;
                retSubjectBuffer   = null;

                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            }
            finally
            {
                outCertificateData = retCertificateData;
                outSubjectBuffer   = retSubjectBuffer;
            }
            return returnCode;
        }

        /// <summary>
        /// Returns the certificate bytes for a label. CKR_ATTRIBUTE_VALUE_INVALID and
        /// CKR_TOKEN_NOT_RECOGNIZED are passed back unlogged together with whatever bytes the hook
        /// produced, so callers have to check the code before they use the data.
        /// </summary>
        public CommonReturnCode GetCertificateByAssociationLabel(string associationLabel, out byte[] outCertificateData)
        {
            var returnCode   = CommonReturnCode.OK;

            byte[] retCertificateData = null;

            try
            {
                if(String.IsNullOrWhiteSpace(associationLabel))
                {
                    throw new CommonException("The associationLabel argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                returnCode = OnGetCertificateByAssociationLabel(associationLabel, out retCertificateData);
                if (returnCode != CommonReturnCode.OK &&
                    returnCode != CommonReturnCode.CKR_ATTRIBUTE_VALUE_INVALID &&
                    returnCode != CommonReturnCode.CKR_TOKEN_NOT_RECOGNIZED)
                {
                    throw new CommonException("OnGetCertificateByAssociationLabel failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                retCertificateData = null;

                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            }
            finally
            {
                outCertificateData = retCertificateData;
            }
            return returnCode;
        }

        /// <summary>
        /// Tolerates the same codes as the byte overload and returns the hook's X509Certificate2.
        /// On any other failure the certificate is null.
        /// </summary>
        public CommonReturnCode GetCertificateByAssociationLabel(string associationLabel, out X509Certificate2 outCertificate)
        {
            var returnCode   = CommonReturnCode.OK;

            X509Certificate2 outCert = null;

            try
            {
                if(String.IsNullOrWhiteSpace(associationLabel))
                {
                    throw new CommonException("The associationLabel argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                returnCode = OnGetCertificateByAssociationLabel(associationLabel, out outCert);
                if (returnCode != CommonReturnCode.OK &&
                    returnCode != CommonReturnCode.CKR_ATTRIBUTE_VALUE_INVALID &&
                    returnCode != CommonReturnCode.CKR_TOKEN_NOT_RECOGNIZED)
                {
                    throw new CommonException("OnGetCertificateByAssociationLabel failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                outCert    = null;

                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            }
            finally
            {
                outCertificate = outCert;
            }
            return returnCode;
        }

        /// <summary>
        /// Checks a PIN for the given user type. retries is forced to -1 before anything else, so a
        /// blank PIN, or a hook that throws before setting retries, returns -1 whatever value the
        /// caller passed in.
        /// </summary>
        public CommonReturnCode ValidatePin(SmartCardUserType userType, string pinNumber, ref int retries)
        {
            var returnCode   = CommonReturnCode.OK;

            retries   = -1;
            
            try
            {
                if(String.IsNullOrWhiteSpace(pinNumber))
                {
                    throw new CommonException("The pinNumber argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                returnCode = OnValidateSmartCardPin(userType, pinNumber, ref retries);
                // CKR_PIN_INCORRECT and CKR_FUNCTION_NOT_SUPPORTED are expected answers and are
                // returned to the caller without an error log. Any other non-OK code is logged.
                if (returnCode != CommonReturnCode.OK &&
                    returnCode != CommonReturnCode.CKR_FUNCTION_NOT_SUPPORTED &&
                    returnCode != CommonReturnCode.CKR_PIN_INCORRECT)
                {
                    throw new CommonException("OnValidateSmartCardPin failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }

                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            };

            return returnCode;
        }

        /// <summary>
        /// Both PINs must be non-blank. No rule on the length of the PINs, or on whether old and
        /// new differ, is applied here; that is left to the hook.
        /// </summary>
        public CommonReturnCode ChangeUserPin(string currentPin, string newPin)
        {
            var returnCode   = CommonReturnCode.OK;
            
            try
            {
                if(String.IsNullOrWhiteSpace(currentPin))
                {
                    throw new CommonException("The currentPin argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                if(String.IsNullOrWhiteSpace(newPin))
                {
                    throw new CommonException("The newPin argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                returnCode = OnChangeUserPin(currentPin, newPin);
                if (returnCode != CommonReturnCode.OK)
                {
                    throw new CommonException("OnChangeUserPin failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }

                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            };

            return returnCode;
        }

        /// <summary>
        /// String form of the admin PIN change, with the same blank checks as ChangeUserPin.
        /// </summary>
        public CommonReturnCode ChangeAdminPin(string currentPin, string newPin)
        {
            var returnCode   = CommonReturnCode.OK;
            
            try
            {
                if(String.IsNullOrWhiteSpace(currentPin))
                {
                    throw new CommonException("The currentPin argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                if(String.IsNullOrWhiteSpace(newPin))
                {
                    throw new CommonException("The newPin argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                returnCode = OnChangeAdminPin(currentPin, newPin);
                if (returnCode != CommonReturnCode.OK)
                {
                    throw new CommonException("OnChangeAdminPin failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }

                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            };

            return returnCode;
        }

        /// <summary>
        /// Byte-array form of the admin PIN change. Null and zero-length arrays are rejected, and
        /// any other content goes to the hook unchanged.
        /// </summary>
        public CommonReturnCode ChangeAdminPin(byte[] currentPin, byte[] newPin)
        {
            var returnCode   = CommonReturnCode.OK;
            
            try
            {
                if(currentPin == null || currentPin.Length == 0)
                {
                    throw new CommonException("The currentPin argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                if(newPin == null || newPin.Length == 0)
                {
                    throw new CommonException("The newPin argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                returnCode = OnChangeAdminPin(currentPin, newPin);
                if (returnCode != CommonReturnCode.OK)
                {
                    throw new CommonException("OnChangeAdminPin failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }

                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            };

            return returnCode;
        }

        /// <summary>
        /// Passes adminPin and unblockPin to the hook after checking that neither is blank; what
        /// the card does with them is up to the hook.
        /// </summary>
        public CommonReturnCode UnblockUserPin(string adminPin, string unblockPin)
        {
            var returnCode   = CommonReturnCode.OK;
            
            try
            {
                if(String.IsNullOrWhiteSpace(adminPin))
                {
                    throw new CommonException("The adminPin argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                if(String.IsNullOrWhiteSpace(unblockPin))
                {
                    throw new CommonException("The unblockPin argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                returnCode = OnUnblockUserPin(adminPin, unblockPin);
                if (returnCode != CommonReturnCode.OK)
                {
                    throw new CommonException("OnUnblockUserPin failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }

                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            };

            return returnCode;
        }

        /// <summary>
        /// Byte form of UnblockUserPin, with the same null-or-empty checks as the byte form of
        /// ChangeAdminPin.
        /// </summary>
        public CommonReturnCode UnblockUserPin(byte[] adminPin, byte[] unblockPin)
        {
            var returnCode   = CommonReturnCode.OK;
            
            try
            {
                if(adminPin == null || adminPin.Length == 0)
                {
                    throw new CommonException("The adminPin argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                if(unblockPin == null || unblockPin.Length == 0)
                {
                    throw new CommonException("The unblockPin argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                returnCode = OnUnblockUserPin(adminPin, unblockPin);
                if (returnCode != CommonReturnCode.OK)
                {
                    throw new CommonException("OnUnblockUserPin failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }

                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            };

            return returnCode;
        }

        /// <summary>
        /// Takes no PIN, so there is no argument check, and the hook's code alone decides success.
        /// </summary>
        public CommonReturnCode LockUserPin()
        {
            var returnCode   = CommonReturnCode.OK;
            
            try
            {
                returnCode = OnLockUserPin();
                if (returnCode != CommonReturnCode.OK)
                {
                    throw new CommonException("OnLockUserPin failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }

                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            };

            return returnCode;
        }

        /// <summary>
        /// Reports through SmartCardContentValidity instead of CommonReturnCode. Only ERROR is
        /// treated as failure and logged; every other value the hook returns passes through
        /// unchanged.
        /// </summary>
        public SmartCardContentValidity CheckContentValidity()
        {
            SmartCardContentValidity returnCode  = SmartCardContentValidity.VALID;

            try
            {
                returnCode = OnCheckContentValidity();
                if (returnCode == SmartCardContentValidity.ERROR)
                {
                    // ToStringValue turns the enum value into text for the message. The catch does
                    // not use the code carried by this exception.
                    throw new CommonException("OnCheckContentValidity failed. " + returnCode.ToStringValue(), CommonReturnCode.RETURN_SCARD_ERROR);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    msg = "Exception occurred: " + e.Message + ".";
                }
                // VALID at this point means the hook threw before it returned a value, so the
                // result becomes ERROR. An ERROR result from the hook is kept as it is.
                if (returnCode == SmartCardContentValidity.VALID)
                {
                    returnCode = SmartCardContentValidity.ERROR;
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            };

            return returnCode;
        }

        /// <summary>
        /// The eight certificate getters from here on share one shape. Each calls its matching hook
        /// and accepts OK, CKR_TOKEN_NOT_RECOGNIZED and CKR_ATTRIBUTE_VALUE_INVALID as answers,
        /// which are passed back with the hook's output. On any other code the output is nulled and
        /// the failure is logged.
        /// </summary>
        public CommonReturnCode GetCardHolderAuthenticationCertificate(out byte[] outCertificateData)
        {
            CommonReturnCode returnCode  = CommonReturnCode.OK;

            byte[] retCertificateData = null;

            try
            {
                returnCode = OnGetCardHolderAuthenticationCertificate(out retCertificateData);
                if (returnCode != CommonReturnCode.OK &&
                    returnCode != CommonReturnCode.CKR_TOKEN_NOT_RECOGNIZED &&
                    returnCode != CommonReturnCode.CKR_ATTRIBUTE_VALUE_INVALID)
                {
                    throw new CommonException("OnGetCardHolderAuthenticationCertificate failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                retCertificateData = null;

                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            }
            finally
            {
                // Assigned in finally, so the out parameter is set on every path, including the
                // tolerated codes.
                outCertificateData = retCertificateData;
            }

            return returnCode;
        }

        /// <summary>
        /// X509Certificate2 form of the cardholder authentication certificate. On a tolerated code
        /// the hook's object is returned as it is, which may be null.
        /// </summary>
        public CommonReturnCode GetCardHolderAuthenticationCertificate(out X509Certificate2 outAuthCertificate)
        {
            CommonReturnCode returnCode  = CommonReturnCode.OK;

            X509Certificate2 authCertificate = null;

            try
            {
                returnCode = OnGetCardHolderAuthenticationCertificate(out authCertificate);
                if (returnCode != CommonReturnCode.OK &&
                    returnCode != CommonReturnCode.CKR_TOKEN_NOT_RECOGNIZED &&
                    returnCode != CommonReturnCode.CKR_ATTRIBUTE_VALUE_INVALID)
                {
                    throw new CommonException("OnGetCardHolderAuthenticationCertificate failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                authCertificate = null;

                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            }
            finally
            {
                outAuthCertificate = authCertificate;
            }

            return returnCode;
        }

        /// <summary>
        /// Digital signing certificate as bytes, with the same tolerated codes as the
        /// authentication getters.
        /// </summary>
        public CommonReturnCode GetDigitalSigningCertificate(out byte[] outCertificateData)
        {
            CommonReturnCode returnCode  = CommonReturnCode.OK;

            byte[] retCertificateData = null;

            try
            {
                returnCode = OnGetDigitalSigningCertificate(out retCertificateData);
                if (returnCode != CommonReturnCode.OK &&
                    returnCode != CommonReturnCode.CKR_TOKEN_NOT_RECOGNIZED &&
                    returnCode != CommonReturnCode.CKR_ATTRIBUTE_VALUE_INVALID)
                {
                    throw new CommonException("OnGetSigningCertificate failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                retCertificateData = null;

                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            }
            finally
            {
                outCertificateData = retCertificateData;
            }

            return returnCode;
        }

        /// <summary>
        /// X509Certificate2 form of the signing certificate. A hook exception returns null with
        /// ERROR_EXCEPTION, unless it was a CommonException carrying its own code.
        /// </summary>
        public CommonReturnCode GetDigitalSigningCertificate(out X509Certificate2 outSigningCertificate)
        {
            CommonReturnCode returnCode  = CommonReturnCode.OK;

            X509Certificate2 signingCertificate = null;
            try
            {                
                returnCode = OnGetDigitalSigningCertificate(out signingCertificate);
                if (returnCode != CommonReturnCode.OK &&
                    returnCode != CommonReturnCode.CKR_TOKEN_NOT_RECOGNIZED &&
                    returnCode != CommonReturnCode.CKR_ATTRIBUTE_VALUE_INVALID)
                {
                    throw new CommonException("OnGetDigitalSigningCertificate failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                signingCertificate = null;

                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            }
            finally
            {
                outSigningCertificate = signingCertificate;
            }

            return returnCode;
        }

        /// <summary>
        /// Encryption certificate bytes from the hook, under the same rules as the other
        /// certificate getters.
        /// </summary>
        public CommonReturnCode GetCardEncryptionCertificate(out byte[] outCertificateData)
        {
            CommonReturnCode returnCode  = CommonReturnCode.OK;

            byte[] retCertificateData = null;

            try
            {                
                returnCode = OnGetCardEncryptionCertificate(out retCertificateData);
                if (returnCode != CommonReturnCode.OK &&
                    returnCode != CommonReturnCode.CKR_TOKEN_NOT_RECOGNIZED &&
                    returnCode != CommonReturnCode.CKR_ATTRIBUTE_VALUE_INVALID)
                {
                    throw new CommonException("GetCardEncryptionCertificate failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                retCertificateData = null;

                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            }
            finally
            {
                outCertificateData = retCertificateData;
            }

            return returnCode;
        }

        /// <summary>
        /// X509Certificate2 form of the encryption certificate. Only the type of the output differs
        /// from the byte overload.
        /// </summary>
        public CommonReturnCode GetCardEncryptionCertificate(out X509Certificate2 outCardEncryptionCertificate)
        {
            CommonReturnCode returnCode  = CommonReturnCode.OK;

            X509Certificate2 cardEncryptionCertificate = null;

            try
            {                
                returnCode = OnGetCardEncryptionCertificate(out cardEncryptionCertificate);
                if (returnCode != CommonReturnCode.OK &&
                    returnCode != CommonReturnCode.CKR_TOKEN_NOT_RECOGNIZED &&
                    returnCode != CommonReturnCode.CKR_ATTRIBUTE_VALUE_INVALID)
                {
                    throw new CommonException("GetCardEncryptionCertificate failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                cardEncryptionCertificate = null;

                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            }
            finally
            {
                outCardEncryptionCertificate = cardEncryptionCertificate;
            }

            return returnCode;
        }
        /// <summary>
        /// Card authentication certificate, which comes from a different hook than the cardholder
        /// authentication certificate above.
        /// </summary>
        public CommonReturnCode GetCardAuthenticationCertificate(out byte[] outCertificateData)
        {
            CommonReturnCode returnCode  = CommonReturnCode.OK;

            byte[] retCertificateData = null;

            try
            {                
                returnCode = OnGetCardAuthenticationCertificate(out retCertificateData);
                if (returnCode != CommonReturnCode.OK &&
                    returnCode != CommonReturnCode.CKR_TOKEN_NOT_RECOGNIZED &&
                    returnCode != CommonReturnCode.CKR_ATTRIBUTE_VALUE_INVALID)
                {
                    throw new CommonException("OnGetCardAuthenticationCertificate failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                retCertificateData = null;

                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            }
            finally
            {
                outCertificateData = retCertificateData;
            }

            return returnCode;
        }
        /// <summary>
        /// X509Certificate2 form of the card authentication certificate, with the same tolerated
        /// codes.
        /// </summary>
        public CommonReturnCode GetCardAuthenticationCertificate(out X509Certificate2 outCardAuthenticationCertificate)
        {
            CommonReturnCode returnCode  = CommonReturnCode.OK;

            X509Certificate2 cardAuthenticationCertificate = null;

            try
            {                
                returnCode = OnGetCardAuthenticationCertificate(out cardAuthenticationCertificate);
                if (returnCode != CommonReturnCode.OK &&
                    returnCode != CommonReturnCode.CKR_TOKEN_NOT_RECOGNIZED &&
                    returnCode != CommonReturnCode.CKR_ATTRIBUTE_VALUE_INVALID)
                {
                    throw new CommonException("OnGetCardAuthenticationCertificate failed", returnCode);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                cardAuthenticationCertificate = null;

                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    returnCode = (e as CommonException).returnCode;
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    if (returnCode == CommonReturnCode.OK)
                    {
                        returnCode = CommonReturnCode.ERROR_EXCEPTION;
                    }
                    msg = "Exception occurred: " + e.Message + ".";
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            }
            finally
            {
                outCardAuthenticationCertificate = cardAuthenticationCertificate;
            }

            return returnCode;
        }

        /// <summary>
        /// Starts from SCARD_CLEAR_NO_CLEAR_REQ and returns the hook's result unless that result is
        /// SCARD_CLEAR_FAILED, which is logged.
        /// </summary>
        public SmartCardCacheClearance.SCardCacheClearResult CacheClearance(string pinNumber)
        {
            SmartCardCacheClearance.SCardCacheClearResult returnCode = SmartCardCacheClearance.SCardCacheClearResult.SCARD_CLEAR_NO_CLEAR_REQ;

            try
            {
                if(String.IsNullOrWhiteSpace(pinNumber))
                {
                    throw new CommonException("The pin number argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                returnCode = OnCacheClearance(pinNumber);
                if (returnCode == SmartCardCacheClearance.SCardCacheClearResult.SCARD_CLEAR_FAILED)
                {
                    throw new CommonException("OnCahceClearance failed. " + returnCode.ToStringValue(), CommonReturnCode.RETURN_SCARD_ERROR);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    msg = "Exception occurred: " + e.Message + ".";
                }
                // NO_CLEAR_REQ here means no hook result was stored, as after a blank PIN or a
                // hook exception, so the result becomes SCARD_CLEAR_FAILED. A hook that itself
                // returned NO_CLEAR_REQ never reaches this catch.
                if (returnCode == SmartCardCacheClearance.SCardCacheClearResult.SCARD_CLEAR_NO_CLEAR_REQ)
                {
                    returnCode = SmartCardCacheClearance.SCardCacheClearResult.SCARD_CLEAR_FAILED;
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            };

            return returnCode;
        }

        /// <summary>
        /// Starts from SCARD_REPAIR_FAILED, so a blank PIN or a hook exception returns FAILED. Any
        /// other status from the hook is returned as it is, and a FAILED status from the hook is
        /// logged.
        /// </summary>
        public SmartCardRepairDetails.SmartCardRepairStatus RepairSmartCard(string pinNumber)
        {
            SmartCardRepairDetails.SmartCardRepairStatus returnCode = SmartCardRepairDetails.SmartCardRepairStatus.SCARD_REPAIR_FAILED;
            
            try
            {
                if(String.IsNullOrWhiteSpace(pinNumber))
                {
                    throw new CommonException("The Pin Number argument is invalid", CommonReturnCode.ERROR_INVALID_PARAMETER);
                }

                returnCode = OnRepairSmartCard(pinNumber);
                if (returnCode == SmartCardRepairDetails.SmartCardRepairStatus.SCARD_REPAIR_FAILED)
                {
                    throw new CommonException("OnRepairSmartCard failed", CommonReturnCode.RETURN_SCARD_ERROR);
                }
            }
            catch (Exception e)
            {
                string msg = string.Empty;
                if (e.GetType() == typeof(HSUtils.CommonException))
                {
                    msg = "Common Exception occurred: " + e.Message;
                }
                else
                {
                    msg = "Exception occurred: " + e.Message + ".";
                }
                if (returnCode != SmartCardRepairDetails.SmartCardRepairStatus.SCARD_REPAIR_FAILED)
                {
                    returnCode = SmartCardRepairDetails.SmartCardRepairStatus.SCARD_REPAIR_FAILED;
                }
                Logger logger = LogManager.GetCurrentClassLogger();
                logger?.Error(msg);
            };

            return returnCode;
        }
    }
}
