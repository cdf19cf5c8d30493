/*
 * Watches the smart card service on a background thread, keeps a list of reader objects in step
 * with the readers attached, and stops each one when its device goes away. StartCardReaderMonitor
 * starts a thread that runs MonitorCardReaders, which loops until StopCardReaderMonitor clears the
 * run flag. On each pass it checks or re-establishes the context and lists the attached readers,
 * either directly (polling) or after waiting on the PnP notification reader in
 * MonitorCardReadersViaPnP. The listing calls back into OnSmartCardReaderDetected, which asks the
 * OnCreateCardReader handler through GetSupportedSmartCardReaderInstance for an object and
 * registers it. The reader list and the event calls are serialised on _guard.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using HSUtils;
using HSWinSCard;

using NLog;
using HSWinSCardUtils;

namespace SelleMex
{
    /// <summary>
    /// Owns the card service context and every SmartCardReader it registers; the monitor thread's
    /// cleanup stops those readers and releases the context.
    /// </summary>
    public class SmartCardReaderMonitor
    {
        /// <summary>
        /// True from the constructor, so each reader registered in OnSmartCardReaderDetected has
        /// its own monitor started at once.
        /// </summary>
        protected bool _autoStartReaderThread;
        /// <summary>
        /// Registered readers, changed only under _guard; outside callers get a copy through
        /// GetActiveReadersList.
        /// </summary>
        private readonly List<SmartCardReader> _cardReaders;
        /// <summary>
        /// Last monitor thread created; it is kept after the thread ends, which is what lets Start
        /// join it and Wait or Stop see it.
        /// </summary>
        private Thread _thrdRdrMon;
        /// <summary>
        /// Set by the monitor thread itself when its body begins and cleared after its cleanup, so
        /// it can still be false just after Start returns.
        /// </summary>
        private bool _thrdRdrMonRunning;
        /// <summary>
        /// Run flag read at the top of every loop pass; clearing it ends the loop after the current
        /// pass.
        /// </summary>
        private bool _thrdRdrRunThread;

        private readonly object _guard = new object();
        /// <summary>
        /// Established and revalidated inside the monitor loop; the thread's finally block releases
        /// it and sets it back to zero.
        /// </summary>
        protected IntPtr _hSCardContext;
        /// <summary>
        /// Reader name that SCardGetStatusChange treats as the source of reader arrival and removal
        /// notifications, not a physical reader.
        /// </summary>
        protected string _PNPNotification = String.Empty;
        /// <summary>
        /// Created on the first PnP wait and kept, so its current state carries over between calls.
        /// </summary>
        protected SCARD_READERSTATE[] _readerState;

        public bool isMonitorThreadRunning
        {
            get
            {
                return _thrdRdrMonRunning;
            }
        }

        /// <summary>
        /// Creates neither a context nor a thread; both come from StartCardReaderMonitor.
        /// </summary>
        public SmartCardReaderMonitor()
        {
            _thrdRdrMonRunning = false;
            _thrdRdrRunThread = false;
            _onAddedCardReader = null;
            _onRemovedCardReader = null;
            _onCreateCardReader = null;
            _autoStartReaderThread = true;
            _PNPNotification = @"\\?PnP?\Notification";
            _cardReaders = new List<SmartCardReader>();
            _hSCardContext = IntPtr.Zero;
        }

        /// <summary>
        /// OnCreateCardReader must be set before readers are found; without it no reader object is
        /// ever created or registered.
        /// </summary>
        public OnCreateCardReaderDelegate OnCreateCardReader { get => _onCreateCardReader; set => _onCreateCardReader = value; }
        public OnAddedCardReaderDelegate OnAddedCardReader { get => _onAddedCardReader; set => _onAddedCardReader = value; }
        public OnRemovedCardReaderDelegate OnRemovedCardReader { get => _onRemovedCardReader; set => _onRemovedCardReader = value; }

        /// <summary>
        /// Returns success without starting anything if the run flag is already set; an exception
        /// clears the flag so a later call can try again.
        /// </summary>
        public CommonReturnCode StartCardReaderMonitor(SmartCardReaderMonitorType monitorType)
        {
            var retValue = CommonReturnCode.COMMON_SUCCESS;

            try
            {
                // A monitor thread that was stopped but has not left its loop yet is waited for,
                // outside the lock its cleanup takes, so that two never run side by side.
                if (_thrdRdrRunThread == false && _thrdRdrMon != null && _thrdRdrMon != Thread.CurrentThread)
                {
                    _thrdRdrMon.Join();
                }

                lock (_guard)
                {
                    if (_thrdRdrRunThread == false)
                    {
                        // Set before Start so the new thread's first loop check passes.
                        _thrdRdrRunThread = true;
                        _thrdRdrMon = new Thread(delegate ()
                        {
                            MonitorCardReaders(monitorType);
                        });

                        if (_thrdRdrMon == null)
                        {
                            throw new CommonException("Failed to allocate monitoring thread", CommonReturnCode.COMMON_ERR_INSUFFICIENT_BUFFER);
                        }

                        _thrdRdrMon.Start();
                        retValue = CommonReturnCode.COMMON_SUCCESS;
                    }
                }
            }
            catch (Exception exc)
            {
                var errStr = String.Empty;

                // Exact type comparison, so a subclass of CommonException takes the generic branch
                // and reports COMMON_ERR_UNEXPECTED.
                if (exc.GetType() == typeof(CommonException))
                {
                    retValue = (exc as CommonException).returnCode;
                    errStr = "Common Exception Occurred: " + exc.Message;
                }
                else
                {
                    if (retValue == CommonReturnCode.COMMON_SUCCESS)
                        retValue = CommonReturnCode.COMMON_ERR_UNEXPECTED;
                    errStr = "Exception Occurred: " + exc.Message + ".";
                }

                _thrdRdrRunThread = false;

                LogManager.GetCurrentClassLogger()?.Error(errStr);
            }

            return retValue;
        }

        /// <summary>
        /// Only clears the run flag and does not wait; the thread leaves after finishing its
        /// current pass, so call WaitForCardReaderMonitor to block until readers are stopped and
        /// the context released. Success is returned whenever a thread object exists, even one
        /// already finished.
        /// </summary>
        public CommonReturnCode StopCardReaderMonitor()
        {
            var retValue = CommonReturnCode.COMMON_SUCCESS;

            try
            {
                lock (_guard)
                {
                    if (_thrdRdrMon != null)
                    {
                        _thrdRdrRunThread = false;
                        retValue = CommonReturnCode.COMMON_SUCCESS;
                    }
                    else
                    {
                        retValue = CommonReturnCode.COMMON_ERR_DLL_THREAD_NOT_RUNNING;
                    }
                }
            }
            catch (Exception exc)
            {
                if (retValue == CommonReturnCode.COMMON_SUCCESS)
                {
                    retValue = CommonReturnCode.COMMON_ERR_UNEXPECTED;
                }
                LogManager.GetCurrentClassLogger()?.Error("Exception occurred in startCardReaderMonitor: " + exc.Message);
            }

            return retValue;
        }

        /// <summary>
        /// Blocks until the monitor thread has left, returning at once if it already has;
        /// NOT_RUNNING means Start has never created a thread.
        /// </summary>
        public CommonReturnCode WaitForCardReaderMonitor()
        {
            var retValue = CommonReturnCode.COMMON_SUCCESS;

            try
            {
                if (_thrdRdrMon != null)
                {
                    _thrdRdrMon.Join();
                    retValue = CommonReturnCode.COMMON_SUCCESS;
                }
                else
                {
                    retValue = CommonReturnCode.COMMON_ERR_DLL_THREAD_NOT_RUNNING;
                }
            }
            catch (Exception exc)
            {
                if (retValue == CommonReturnCode.COMMON_SUCCESS)
                {
                    retValue = CommonReturnCode.COMMON_ERR_UNEXPECTED;
                }
                LogManager.GetCurrentClassLogger()?.Error("Exception occurred whilst waiting for thread to join: " + exc.Message);
            }

            return retValue;
        }

        /// <summary>
        /// Copies the list under the lock so callers can iterate without holding it; the reader
        /// objects themselves are shared, not copied.
        /// </summary>
        public List<SmartCardReader> GetActiveReadersList
        {
            get
            {
                lock (_guard)
                {
                    return new List<SmartCardReader>(_cardReaders);
                }
            }
        }

        /// <summary>
        /// Passed as the detection callback to the reader listing; returns true only when a reader
        /// object was created and registered, and any failure is logged and turned into false.
        /// </summary>
        protected bool OnSmartCardReaderDetected(string readerName, Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> hwProperties)
        {
            var retValue = false;
            SmartCardReader cardReader = null;
            SCardFunctionReturnCodes status = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            try
            {
                if (String.IsNullOrWhiteSpace(readerName))
                {
                    throw new CommonException("readerName argument is invalid", CommonReturnCode.COMMON_ERR_INVALIDARG);
                }

                status = GetSupportedSmartCardReaderInstance(readerName,
                                                                    hwProperties,
                                                                    out cardReader);
                if (status != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new SCardException("GetSupportedSmartCardReaderInstance failed", status);
                }

                // A null reader with success happens when no OnCreateCardReader handler is set.
                if (cardReader != null)
                {
                    lock (_guard)
                    {
                        // The added event runs under the lock and before the list add, so a
                        // handler that calls GetActiveReadersList on this thread re-enters the
                        // lock and gets a list without the new reader.
                        _onAddedCardReader?.Invoke(cardReader);
                        _cardReaders.Add(cardReader);

                        if (_autoStartReaderThread == true)
                        {
                            cardReader.StartSmartCardMonitor();
                        }

                        retValue = true;
                    }
                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Warn("GetSupportedSmartCardReaderInstance returned success but the returned smart card object is null.");
                }
            }
            catch (Exception exc)
            {
                var errStr = String.Empty;

                if (exc.GetType() == typeof(SCardException))
                {
                    errStr = "Smart Card Exception Occurred: " + exc.Message;
                }
                else if (exc.GetType() == typeof(CommonException))
                {
                    errStr = "Common Exception Occurred: " + exc.Message;
                }
                else
                {
                    errStr = "Exception Occurred: " + exc.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errStr);
                retValue = false;
            }
            return retValue;
        }

        /// <summary>
        /// Thread body: each pass validates the context, lists readers by the chosen method, stops
        /// and unregisters readers whose names vanished, prunes the ignored list, then sleeps 100
        /// ms. The three name lists live only in this method and are passed by ref, so the listing
        /// code keeps them across passes.
        /// </summary>
        protected void MonitorCardReaders(SmartCardReaderMonitorType monitorType)
        {
            var scardStatusResult = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            List<string> activeReaderNames = null;
            List<string> detectedReaderNames = null;
            List<string> ignoredReaderNames = null;
            string tmpStr = null;
            var contextValidationPerformed = false;
            uint lastState = 0;
            SmartCardReader tmpCrdRdr;

            try
            {
                _thrdRdrMonRunning = true;

                LogManager.GetCurrentClassLogger()?.Info("Smart Card Reader Monitor Thread Started.");

                while (_thrdRdrRunThread == true)
                {
                    // contextValidationPerformed is passed by ref; setting it false again forces
                    // the next call to re-check or re-create the context.
                    scardStatusResult = WinSCard.SCardManageContextValidityAndEstablishment(ref _hSCardContext,
                                                                                ref contextValidationPerformed,
                                                                                3,
                                                                                10000);
                    // A context failure ends the monitor: continue re-tests the loop condition,
                    // which is now false, and the finally block cleans up.
                    if (scardStatusResult != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        LogManager.GetCurrentClassLogger()?.Warn("Failed to perform context validataion and establishment. Error Code: "
                                                                                + WinSCard.WinScardErrorString(scardStatusResult));
                        _thrdRdrRunThread = false;
                        continue;
                    }

                    // A monitor type that is neither value leaves the status at success and the
                    // lists untouched, so the loop just sleeps and repeats.
                    if (monitorType == SmartCardReaderMonitorType.POLLING)
                    {
                        scardStatusResult = WinSCardUtils.GetListOfAttachedSmartCardReaders(_hSCardContext,
                                                                            false,
                                                                            OnSmartCardReaderDetected,
                                                                            ref activeReaderNames,
                                                                            ref detectedReaderNames,
                                                                            ref ignoredReaderNames);
                    }
                    else if (monitorType == SmartCardReaderMonitorType.PLUGANDPLAY)
                    {
                        scardStatusResult = MonitorCardReadersViaPnP(_hSCardContext,
                                                                        ref lastState,
                                                                        ref activeReaderNames,
                                                                        ref detectedReaderNames,
                                                                        ref ignoredReaderNames);
                    }

                    if (scardStatusResult != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        // When the service is cancelled, missing or stopped, context validation is
                        // reset and the pass restarts at once, skipping removal handling and the
                        // sleep. Other failures fall through with the lists as they stand.
                        if (scardStatusResult == SCardFunctionReturnCodes.SCARD_E_SYSTEM_CANCELLED ||
                            scardStatusResult == SCardFunctionReturnCodes.SCARD_E_NO_SERVICE ||
                            scardStatusResult == SCardFunctionReturnCodes.SCARD_E_SERVICE_STOPPED)
                        {
                            contextValidationPerformed = false;
                            continue;
                        }
                    }

                    if (detectedReaderNames != null && activeReaderNames != null)
                    {
                        // Removal is looked for only when fewer names were detected than are
                        // active. Example: active [A, B, C], detected [A, C]; 2 < 3, so B is
                        // handled below.
                        if (detectedReaderNames.Count < activeReaderNames.Count)
                        {
                            tmpCrdRdr = null;

                            // The index advances only when a name is kept, because RemoveAt shifts
                            // the next name into the current slot.
                            for (var RdrIdx = 0; RdrIdx < activeReaderNames.Count;)
                            {
                                tmpStr = activeReaderNames[RdrIdx];
                                if (detectedReaderNames.Contains(tmpStr) != true)
                                {
                                    LogManager.GetCurrentClassLogger()?.Debug("Detected removal of Smart Card Reader '" + tmpStr + "'.");
                                    // The lock is held while the reader stops and is waited for,
                                    // so GetActiveReadersList callers block until that reader has
                                    // finished.
                                    lock (_guard)
                                    {
                                        try
                                        {
                                            tmpCrdRdr = _cardReaders.Find(tmpRdr => tmpRdr.CardReaderName == tmpStr);
                                            if (tmpCrdRdr != null)
                                            {
                                                // The removed event runs before the reader is
                                                // stopped, so the handler still sees a live object
                                                // in the list.
                                                _onRemovedCardReader?.Invoke(tmpStr);

                                                tmpCrdRdr.StopSmartCardMonitor();
                                                tmpCrdRdr.WaitForStop();
                                                _cardReaders.Remove(tmpCrdRdr);
                                            }
                                        }
                                        catch (Exception exc)
                                        {
                                            LogManager.GetCurrentClassLogger()?.Warn("Exception occurred when executing OnAddedCardReader event: " + exc.Message);
                                        }

                                        // The name leaves the active list even if no reader object
                                        // matched or the stop threw, so the same removal is not
                                        // handled again.
                                        activeReaderNames.RemoveAt(RdrIdx);
                                    }
                                    continue;
                                }

                                RdrIdx++;
                            }
                        }
                    }

                    if (detectedReaderNames != null && ignoredReaderNames != null)
                    {
                        // Keeps only ignored names that are still detected, so the ignored list
                        // does not grow with readers that are gone.
                        for (var RdrIdx = 0; RdrIdx < ignoredReaderNames.Count;)
                        {
                            if (detectedReaderNames.Contains(ignoredReaderNames[RdrIdx]) == false)
                            {
                                ignoredReaderNames.RemoveAt(RdrIdx);
                                continue;
                            }
                            else
                            {
                                RdrIdx++;
                            }
                        }
                    }

                    // Pause between passes; in PnP mode this adds to the up to 100 ms status wait.
                    Thread.Sleep(100);
                }
            }
            catch (Exception exc)
            {
                // Any exception ends the loop; a success status is replaced with an internal error
                // only so the log shows a failure code.
                if (scardStatusResult == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    scardStatusResult = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
                }
                LogManager.GetCurrentClassLogger()?.Error(String.Format("Exception occurred when executing Smart Card Reader Monitor Thread - result({0}) {1}", scardStatusResult, exc.Message));
            }
            finally
            {
                SmartCardReader tmpRdr;
                // Stops, waits for and unregisters every reader still in the list, under the lock;
                // no removed event is raised for these.
                lock (_guard)
                {
                    for (var Indx = 0; Indx < _cardReaders.Count;)
                    {
                        tmpRdr = _cardReaders[Indx];
                        if (tmpRdr != null)
                        {
                            tmpRdr.StopSmartCardMonitor();
                            tmpRdr.WaitForStop();
                            _cardReaders.Remove(tmpRdr);
                        }
                    }
                }

                // Zeroing the handle makes the next Start establish a fresh context.
                if (_hSCardContext != IntPtr.Zero)
                {
                    WinSCard.SCardReleaseContext(_hSCardContext);
                    _hSCardContext = IntPtr.Zero;
                }
            }

            LogManager.GetCurrentClassLogger()?.Info("Smart Card Reader Monitor Thread Stopped.");

            // Cleared last, so isMonitorThreadRunning stays true until cleanup and logging have
            // finished.
            _thrdRdrMonRunning = false;
        }

        /// <summary>
        /// One PnP wait: blocks up to waitTimeout for the notification reader to change and, only
        /// when it did, re-lists attached readers. lastState is passed by ref, so the caller's copy
        /// holds the state to compare against next time.
        /// </summary>
        protected SCardFunctionReturnCodes MonitorCardReadersViaPnP(IntPtr hContext,
                                ref uint lastState,
                                ref List<string> activeReaderNames,
                                ref List<string> detectedReaderNames,
                                ref List<string> ignoredReaderNames)
        {
            var retValue = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            // Milliseconds to wait for a change before returning SCARD_E_TIMEOUT.
            uint waitTimeout = 100;

            try
            {
                if (hContext == IntPtr.Zero)
                {
                    throw new SCardException("Smart Card context is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                if (_readerState == null)
                {
                    _readerState = new SCARD_READERSTATE[1];
                    _readerState[0].szReader = _PNPNotification;
                    _readerState[0].pvUserData = IntPtr.Zero;
                    _readerState[0].dwEventState = 0;
                    _readerState[0].cbAtr = 0;
                    _readerState[0].rgbAtr = null;
                }
                // SCardGetStatusChange returns when the reader's state differs from
                // dwCurrentState. The first call passes 0, the unaware state, so it returns at
                // once and the readers attached at start are listed.
                _readerState[0].dwCurrentState = lastState;

                retValue = WinSCard.SCardGetStatusChange(hContext,
                                                waitTimeout,
                                                _readerState,
                                                1);

                // Success means the notification state changed, so the reader set may have
                // changed.
                if (retValue == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    var curState = _readerState[0].dwEventState;
                    // The upper 16 bits of the event state hold an event count; for example,
                    // 0x00030000 >> 16 gives 3. These counts are only logged.
                    var prevStatusCount = lastState >> 16;
                    var curStatusCount = curState >> 16;

                    LogManager.GetCurrentClassLogger()?.Debug(String.Format(SmartCardAPIResource.SCRDRMONCHNG, prevStatusCount, curStatusCount));

                    // Storing the new state makes the next call wait for a further change rather
                    // than return immediately.
                    lastState = curState;
                    _readerState[0].dwCurrentState = curState;

                    retValue = WinSCardUtils.GetListOfAttachedSmartCardReaders(hContext,
                                                                    false,
                                                                    OnSmartCardReaderDetected,
                                                                    ref activeReaderNames,
                                                                    ref detectedReaderNames,
                                                                    ref ignoredReaderNames);
                }
                else if (retValue != SCardFunctionReturnCodes.SCARD_S_SUCCESS &&
                        retValue != SCardFunctionReturnCodes.SCARD_E_TIMEOUT &&
                        retValue != SCardFunctionReturnCodes.SCARD_E_SYSTEM_CANCELLED &&
                        retValue != SCardFunctionReturnCodes.SCARD_E_NO_SERVICE &&
                        retValue != SCardFunctionReturnCodes.SCARD_E_SERVICE_STOPPED)
                {
                    LogManager.GetCurrentClassLogger()?.Warn("Failed during SCardGetStatusChange. Error Code: " + HSWinSCard.WinSCard.WinScardErrorString(retValue));
                    // Adopts the reported state so the next wait compares against it.
                    lastState = _readerState[0].dwEventState;
                }
            }
            catch (HSWinSCard.SCardException scerr)
            {
                // Argument failures are thrown as SCardException and end up here with their own
                // code, which the caller checks against the service-loss codes.
                retValue = scerr.returnCode;
                LogManager.GetCurrentClassLogger()?.Error("Smart Card Exception occurred: " + scerr.Message);
            }
            catch (Exception exc)
            {
                if (retValue == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    retValue = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
                }
                LogManager.GetCurrentClassLogger()?.Error("Exception occurred: " + exc.Message);
            }
            return retValue;
        }

        /// <summary>
        /// Returns success with a null reader when no OnCreateCardReader handler is set; otherwise
        /// it reads the reader's attributes, passes them to the handler, and treats a null result
        /// as an internal error.
        /// </summary>
        protected SCardFunctionReturnCodes GetSupportedSmartCardReaderInstance(string crdRdrName,
                                                                        Dictionary<HSUtils.HSSetupDiGetDeviceRegistryPropertyEnum, object> hwProperties,
                                                                        out SmartCardReader outCardReader)
        {
            var retValue = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            SmartCardReader cardReader = null;
            SCardReaderAttribs crrReaderAttribute = null;

            outCardReader = null;

            try
            {
                if (crdRdrName == null)
                {
                    throw new SCardException("Card Reader Name argument is invalid", SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER);
                }

                if (OnCreateCardReader != null)
                {
                    // Uses the shared context field by ref, so this call may change the handle the
                    // monitor loop uses.
                    retValue = WinSCard.GetSmartCardReaderAttributes(ref _hSCardContext,
                                                                crdRdrName,
                                                                false,
                                                                hwProperties,
                                                                out crrReaderAttribute);
                    if (retValue != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        throw new SCardException("GetSmartCardReaderAttributes failed", retValue);
                    }

                    // The handler is called from the monitor thread, inside the listing callback.
                    cardReader = OnCreateCardReader(crrReaderAttribute);
                    if (cardReader == null)
                    {
                        throw new SCardException("Failed to create Card Reader Object.", SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR);
                    }
                    else
                    {
                        outCardReader = cardReader;
                    }
                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Warn("Failed to create Card Reader Object as no Event Handler exists to handle the request.");
                }
            }
            catch (Exception exc)
            {
                var errStr = String.Empty;

                // Exact type comparison; other exceptions, including a subclass of SCardException,
                // report SCARD_E_UNEXPECTED when the status is still success.
                if (exc.GetType() == typeof(SCardException))
                {
                    retValue = (exc as SCardException).returnCode;
                    errStr = "Smart Card Exception Occurred: " + exc.Message;
                }
                else
                {
                    if (retValue == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                        retValue = SCardFunctionReturnCodes.SCARD_E_UNEXPECTED;
                    errStr = "Exception Occurred: " + exc.Message + ".";
                }

                // Clears the output on every failure so the caller never gets a half-made reader.
                outCardReader = null;
                LogManager.GetCurrentClassLogger()?.Error(errStr);
            }
            return retValue;
        }
        private event OnCreateCardReaderDelegate _onCreateCardReader;
        private event OnAddedCardReaderDelegate _onAddedCardReader;
        private event OnRemovedCardReaderDelegate _onRemovedCardReader;
    }
}
