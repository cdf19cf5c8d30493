/*
 * Tests the reader monitor, the reader and the card base classes against a running pcscd with two
 * virtual readers. WaitFor polls a condition every 50 ms up to a timeout. WaitForReaderState opens
 * its own PC/SC context, so card presence is confirmed independently of the objects under test.
 * RestartPcscd runs hosts.sh to restart the daemon, optionally with another reader configuration
 * so the readers disappear. Callbacks from monitor threads are collected in concurrent queues, and
 * tests that stop readers or insert cards wait for or restore a normal state before ending.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using HSUtils;
using HSWinSCard;
using VirtualCard;
using Xunit;

namespace SelleMex.Tests
{
    /// <summary>
    /// SmartCardReaderMonitor, SmartCardReader and SmartCard base behaviour against real pcscd + vpcd.
    /// </summary>
    public class ReaderTests
    {
        /// <summary>
        /// One ATR the card registry accepts and one it does not, per the two reader tests that use
        /// them.
        /// </summary>
        private const string MiddlewareLegacyAtr = "3B044D574C01";
        private const string UnknownAtr = "3B04554E4B01";

        /// <summary>
        /// The condition is checked before the clock, so one that already holds returns true at
        /// once; otherwise it is retried every 50 ms until it holds or more than timeoutMs has
        /// passed.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int timeoutMs = 15000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>Waits (through a second PC/SC context) until the reader shows the wanted state bit.</summary>
        private static SCARD_READERSTATE WaitForReaderState(string readerName, SCardState wanted)
        {
            // A separate system-scope context, so the wait does not depend on the monitor's own
            // context.
            WinSCard.SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out var hContext);
            // dwCurrentState starts at zero, so the first SCardGetStatusChange reports the
            // reader's state at once.
            var states = new[] { new SCARD_READERSTATE { szReader = readerName } };
            try
            {
                Assert.True(WaitFor(() =>
                {
                    WinSCard.SCardGetStatusChange(hContext, 100, states, 1);
                    // Copying the event state into the current state makes the next 100 ms call
                    // wait for a change from what was just seen.
                    states[0].dwCurrentState = states[0].dwEventState;
                    // Only the wanted bit counts; other bits set alongside it are ignored.
                    return (states[0].dwEventState & (uint)wanted) != 0;
                }));
                return states[0];
            }
            finally
            {
                // Released even when the wait times out and the assertion throws.
                WinSCard.SCardReleaseContext(hContext);
            }
        }

        private static string[] ActiveNames(SmartCardReaderMonitor monitor)
        {
            // Sorted, so it can be compared with LiveCard.ReaderNames element by element.
            return monitor.GetActiveReadersList.Select(r => r.CardReaderName).OrderBy(n => n).ToArray();
        }

        /// <summary>Restarts pcscd through scripts/hosts.sh (optionally with another reader.conf.d).</summary>
        private static void RestartPcscd(string confDir = "")
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Climbs from the test output directory until an ancestor holds scripts/hosts.sh.
            while (!File.Exists(Path.Combine(dir.FullName, "scripts", "hosts.sh")))
            {
                dir = dir.Parent;
            }
            using var p = Process.Start("bash", new[] { Path.Combine(dir.FullName, "scripts", "hosts.sh"), "--pcscd", confDir });
            p.WaitForExit();
            // A failed restart stops the test here rather than in a later timeout.
            Assert.Equal(0, p.ExitCode);
        }

        [Theory]
        [InlineData(SmartCardReaderMonitorType.POLLING)]
        [InlineData(SmartCardReaderMonitorType.PLUGANDPLAY)]
        public void Monitor_ReportsBothReaders_AndStops(SmartCardReaderMonitorType monitorType)
        {
            // Queues, because the monitor thread raises the callbacks while the test thread reads
            // them.
            var created = new ConcurrentQueue<string>();
            var added = new ConcurrentQueue<SmartCardReader>();
            var monitor = new SmartCardReaderMonitor
            {
                OnCreateCardReader = attribs => { created.Enqueue(attribs.CardReaderName); return new SmartCardReader(attribs); },
                OnAddedCardReader = reader => added.Enqueue(reader)
            };

            Assert.Equal(CommonReturnCode.COMMON_SUCCESS, monitor.StartCardReaderMonitor(monitorType));
            Assert.True(WaitFor(() => ActiveNames(monitor).SequenceEqual(LiveCard.ReaderNames)));
            // Sorted lists equal to ReaderNames mean each reader was created and added exactly
            // once.
            Assert.Equal(LiveCard.ReaderNames, created.OrderBy(n => n));
            Assert.Equal(LiveCard.ReaderNames, added.Select(r => r.CardReaderName).OrderBy(n => n));
            var reader = added.First();
            Assert.Equal(SCardReaderType.VIRTUAL, reader.CardReaderType);
            Assert.Equal("Virtual card reader", reader.CardReaderTypeName);
            Assert.Contains(reader.CardReaderName, reader.HardwareProperties.Values);

            // A restart right after a stop runs one monitor thread again, not two side by side.
            Assert.Equal(CommonReturnCode.COMMON_SUCCESS, monitor.StopCardReaderMonitor());
            Assert.Equal(CommonReturnCode.COMMON_SUCCESS, monitor.StartCardReaderMonitor(monitorType));
            Assert.True(WaitFor(() => ActiveNames(monitor).SequenceEqual(LiveCard.ReaderNames)));
            // The pause lets any extra additions after the restart show up before the list is
            // checked again.
            Thread.Sleep(1000);
            Assert.Equal(LiveCard.ReaderNames, ActiveNames(monitor));

            Assert.Equal(CommonReturnCode.COMMON_SUCCESS, monitor.StopCardReaderMonitor());
            // Waiting joins the monitor thread; after that the running flag is false and the
            // active list is emptied.
            Assert.Equal(CommonReturnCode.COMMON_SUCCESS, monitor.WaitForCardReaderMonitor());
            Assert.False(monitor.isMonitorThreadRunning);
            Assert.Empty(monitor.GetActiveReadersList);
        }

        [Fact]
        public void Monitor_ReportsRemovedReaders_WhenPcscdRestartsWithoutThem()
        {
            var removed = new ConcurrentQueue<string>();
            var monitor = new SmartCardReaderMonitor
            {
                OnCreateCardReader = attribs => new SmartCardReader(attribs),
                OnRemovedCardReader = name => removed.Enqueue(name)
            };
            monitor.StartCardReaderMonitor(SmartCardReaderMonitorType.PLUGANDPLAY);
            try
            {
                Assert.True(WaitFor(() => monitor.GetActiveReadersList.Count == 2));

                // A fresh, empty temporary directory as reader configuration brings pcscd back
                // with no readers, so the monitor must report both as removed.
                RestartPcscd(Directory.CreateTempSubdirectory().FullName);
                Assert.True(WaitFor(() => removed.Count == 2, 30000));
                Assert.Equal(LiveCard.ReaderNames, removed.OrderBy(n => n));
                Assert.Empty(monitor.GetActiveReadersList);

                // The default configuration brings both readers back, and the monitor must add
                // them again.
                RestartPcscd();
                Assert.True(WaitFor(() => ActiveNames(monitor).SequenceEqual(LiveCard.ReaderNames), 30000));
            }
            finally
            {
                // pcscd is restarted only if readers were removed and not restored, so later tests
                // find both readers.
                if (removed.Count > 0 && monitor.GetActiveReadersList.Count < 2)
                {
                    RestartPcscd();
                }
                monitor.StopCardReaderMonitor();
                monitor.WaitForCardReaderMonitor();
            }
        }

        [Fact]
        public void Reader_DetectsRegistryCard_AndReportsRemoval()
        {
            SmartCardReader reader;
            // UNKNOWN initially, so REMOVED afterwards shows the handler really ran.
            var removedStatus = SmartCardStatus.UNKNOWN;
            using (var live = LiveCard.Insert(MiddlewareLegacyAtr))
            {
                reader = live.Reader;
                Assert.True(reader.HasCard);
                Assert.Same(live.Card, reader.ActiveSmartCard);
                Assert.True(live.Card.IsValid);
                Assert.Equal(CommonReturnCode.OK, reader.ActiveSmartCard.GetATR(out var atr));
                Assert.Equal(MiddlewareLegacyAtr, atr);
                // Leaving the using block disposes LiveCard, after which the reader must have
                // raised OnCardRemoved with REMOVED and cleared HasCard.
                reader.OnCardRemoved += (card, status) => removedStatus = status;
            }
            Assert.Equal(SmartCardStatus.REMOVED, removedStatus);
            Assert.False(reader.HasCard);
        }

        [Fact]
        public void Reader_IgnoresCardNotInRegistry()
        {
            LiveCard.EnsureRegistry();
            // A reader built directly on the second name, not one from LiveCard.Insert.
            var reader = LiveCard.CreateReader(LiveCard.ReaderNames[1]);
            var detected = false;
            reader.OnCardDetected += card => detected = true;
            reader.StartSmartCardMonitor();
            try
            {
                // The card is inserted straight through the device, bypassing LiveCard; disposing
                // it removes the card again.
                using (new VirtualCardDevice(35964, UnknownAtr))
                {
                    // The card is really there (seen through a second PC/SC context) ...
                    var state = WaitForReaderState(LiveCard.ReaderNames[1], SCardState.SCARD_STATE_PRESENT);
                    // Convert.ToHexString gives upper-case hex, matching the constant.
                    Assert.Equal(UnknownAtr, Convert.ToHexString(state.rgbAtr));

                    // ... but is not reported.
                    Thread.Sleep(1500);
                    Assert.False(detected);
                    Assert.False(reader.HasCard);
                }
                // Waits for the card to be gone, so the next test finds the reader empty.
                WaitForReaderState(LiveCard.ReaderNames[1], SCardState.SCARD_STATE_EMPTY);
            }
            finally
            {
                // Stopping only signals the monitor; WaitForStop waits for it to end.
                reader.StopSmartCardMonitor();
                reader.WaitForStop();
            }
        }

        [Fact]
        public void WinSCard_ReportsUnknownReaderAndEmptyReader()
        {
            // The second reader must be empty, because SCardConnect below expects
            // SCARD_E_NO_SMARTCARD.
            WaitForReaderState(LiveCard.ReaderNames[1], SCardState.SCARD_STATE_EMPTY);
            // Passed by ref; the test goes on to use and release it, relying on the failing call
            // having left a context in it.
            var hContext = IntPtr.Zero;
            Assert.Equal(SCardFunctionReturnCodes.SCARD_E_UNKNOWN_READER,
                         WinSCard.GetSmartCardReaderAttributes(ref hContext, "No Such Reader 00 00", false, null, out var attribs));
            Assert.Null(attribs);
            Assert.Equal(SCardFunctionReturnCodes.SCARD_E_NO_SMARTCARD,
                         WinSCard.SCardConnect(hContext, LiveCard.ReaderNames[1], SCardShareMode.SCARD_SHARE_SHARED,
                                               SCardPreferredProtocols.T0 | SCardPreferredProtocols.T1, out var hCard, out _));
            // A failed connect leaves the card handle zero.
            Assert.Equal(IntPtr.Zero, hCard);
            WinSCard.SCardReleaseContext(hContext);
            Assert.Contains("SCARD_E_NO_SMARTCARD", new SCardException(SCardFunctionReturnCodes.SCARD_E_NO_SMARTCARD).Message);
        }

        [Fact]
        public void SmartCard_ResetReadWriteEventsWorkerAndDispose()
        {
            using var live = LiveCard.Insert(MiddlewareLegacyAtr);
            var card = live.Card;

            var resets = new List<SCardDisposition>();
            var hCard = IntPtr.Zero;
            // The handle the event passes is kept, to show below that Dispose closes it.
            card.OnCardReset += (disposition, handle) => { resets.Add(disposition); hCard = handle; };
            Assert.Equal(CommonReturnCode.OK, card.ResetSmartCard(SCardDisposition.SCARD_RESET_CARD));
            Assert.Equal(new[] { SCardDisposition.SCARD_RESET_CARD }, resets);
            // After a reset the card still reports the same ATR.
            Assert.Equal(MiddlewareLegacyAtr, card.AssociatedCardReaderAttributes.ATRString);

            var changed = new List<SmartCardReadWriteState>();
            var infoCount = 0;
            card.OnCardReadWriteStatusChanged += (state, info) => changed.Add(state);
            card.OnCardReadWriteStatusInfo += (state, info) => infoCount++;
            // Change events trace as: ACTIVEREAD is first, ACTIVEWRITE is absorbed by the open
            // read, INACTIVE ends it, the repeated INACTIVE is dropped, ACTIVEREAD opens, NOCARD
            // ends it, the late INACTIVE is dropped, and the final ACTIVEREAD counts again, for
            // five changes.
            foreach (var state in new[] { SmartCardReadWriteState.ACTIVEREAD, SmartCardReadWriteState.ACTIVEWRITE,
                                          SmartCardReadWriteState.INACTIVE, SmartCardReadWriteState.INACTIVE,
                                          // NOCARD ends the open read; its late INACTIVE leaves the next read a first one.
                                          SmartCardReadWriteState.ACTIVEREAD, SmartCardReadWriteState.NOCARD,
                                          SmartCardReadWriteState.INACTIVE, SmartCardReadWriteState.ACTIVEREAD })
            {
                card.RaiseOnReadWriteInfoEvent(state, "rw");
            }
            // Info events fire on every raise, eight in all.
            Assert.Equal(8, infoCount);
            Assert.Equal(new[] { SmartCardReadWriteState.ACTIVEREAD, SmartCardReadWriteState.INACTIVE, SmartCardReadWriteState.ACTIVEREAD,
                                 SmartCardReadWriteState.NOCARD, SmartCardReadWriteState.ACTIVEREAD }, changed);

            Assert.Equal(CommonReturnCode.OK, card.StartWorkerThread());
            // A second start while the worker runs returns ERROR_ALREADY_EXISTS.
            Assert.Equal(CommonReturnCode.ERROR_ALREADY_EXISTS, card.StartWorkerThread());
            Assert.Equal(CommonReturnCode.OK, card.StopWorkerThread());
            Assert.Equal(CommonReturnCode.OK, card.WaitForWorkerStop());

            // Dispose after a stop waits for a worker that is still finishing with the card.
            var lingering = new LingeringWorkerCard(card.AssociatedCardReaderAttributes);
            // The lingering card shares the reader attributes of the live card.
            Assert.Equal(CommonReturnCode.OK, lingering.StartWorkerThread());
            Assert.Equal(CommonReturnCode.OK, lingering.StopWorkerThread());
            lingering.Dispose();
            // The worker checks the card 300 ms after the stop; success means Dispose waited for
            // it before closing the card.
            Assert.True(lingering.WorkerFoundCardConnected);

            // The handle stays valid until Dispose; afterwards it is invalid and reset reports
            // ERROR_NO_THREAD.
            Assert.Equal(SCardFunctionReturnCodes.SCARD_S_SUCCESS, WinSCard.SCardGetATR(hCard, out _));
            card.Dispose();
            Assert.Equal(SCardFunctionReturnCodes.SCARD_E_INVALID_HANDLE, WinSCard.SCardGetATR(hCard, out _));
            Assert.Equal(CommonReturnCode.ERROR_NO_THREAD, card.ResetSmartCard(SCardDisposition.SCARD_LEAVE_CARD));
        }

        /// <summary>A card whose worker, once told to stop, still reads the card for a moment before it ends.</summary>
        private sealed class LingeringWorkerCard : AgnosticSmartCard
        {
            /// <summary>
            /// Volatile, because the worker thread writes it and the test thread reads it after
            /// Dispose.
            /// </summary>
            public volatile bool WorkerFoundCardConnected;

            public LingeringWorkerCard(SCardReaderAttribs attribs) : base(attribs)
            {
            }

            protected override void OnStartWorkerThread()
            {
                // Spins in 10 ms steps until the base class clears _workerRunning, then sleeps 300
                // ms before touching the card.
                while (_workerRunning)
                {
                    Thread.Sleep(10);
                }
                Thread.Sleep(300);
                WorkerFoundCardConnected = WinSCard.SCardGetATR(_hCardContext, out _) == SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            }
        }
    }
}
