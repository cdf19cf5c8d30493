using System;
using System.IO;
using System.Threading;

using HSUtils;
using HSWinSCard;
using VirtualCard;

namespace SelleMex.Tests
{
    /// <summary>
    /// A card plugged into a vpcd reader by the VirtualCard stand-in and watched by a real
    /// SmartCardReader that creates AgnosticSmartCard objects, as a caller does.
    /// </summary>
    public sealed class LiveCard : IDisposable
    {
        public static readonly string[] ReaderNames = { "Virtual PCD 00 00", "Virtual PCD 00 01" };
        private VirtualCardDevice _device;
        private readonly ManualResetEventSlim _detected = new ManualResetEventSlim();
        private readonly ManualResetEventSlim _removed = new ManualResetEventSlim();

        public SmartCardReader Reader { get; }
        public AgnosticSmartCard Card { get; private set; }
        public string ReaderName { get; }

        private LiveCard(int readerIndex)
        {
            ReaderName = ReaderNames[readerIndex];
            Reader = CreateReader(ReaderName);
            Reader.OnCardDetected += card => { Card = (AgnosticSmartCard)card; _detected.Set(); };
            Reader.OnCardRemoved += (card, status) => _removed.Set();
        }

        /// <summary>Loads the shipped registry unless the environment is already initialised.</summary>
        public static void EnsureRegistry()
        {
            if (!SmartCardConfig._initialized)
            {
                var rc = SmartCardConfig.InitialiseSmartCardEnvironment(Path.Combine(AppContext.BaseDirectory, "SmartCardRegistry.xml"));
                if (rc != CommonReturnCode.OK)
                {
                    throw new InvalidOperationException("InitialiseSmartCardEnvironment failed: " + rc);
                }
            }
        }

        /// <summary>A SmartCardReader (not started) for an attached reader, creating AgnosticSmartCards.</summary>
        public static SmartCardReader CreateReader(string readerName)
        {
            var hContext = IntPtr.Zero;
            var rc = WinSCard.GetSmartCardReaderAttributes(ref hContext, readerName, false, null, out var attribs);
            if (hContext != IntPtr.Zero)
            {
                WinSCard.SCardReleaseContext(hContext);
            }
            if (rc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
            {
                throw new SCardException("GetSmartCardReaderAttributes failed for '" + readerName + "'", rc);
            }
            return new SmartCardReader(attribs) { OnCreateSmartCard = (h, reader, a) => new AgnosticSmartCard(h, a) };
        }

        /// <summary>Inserts a card with the given ATR and waits (at most 20 s) until the reader reports it.</summary>
        public static LiveCard Insert(string atrHex, int readerIndex = 0)
        {
            EnsureRegistry();
            var live = new LiveCard(readerIndex);
            try
            {
                live.Reader.StartSmartCardMonitor();
                live._device = new VirtualCardDevice(35963 + readerIndex, atrHex);
                if (!live._detected.Wait(20000))
                {
                    throw new TimeoutException("Card " + atrHex + " was not detected in '" + live.ReaderName + "'");
                }
                return live;
            }
            catch
            {
                live.Dispose();
                throw;
            }
        }

        /// <summary>Pulls the card, waits for the removal, stops the reader and disposes the card.</summary>
        public void Dispose()
        {
            _device?.Dispose();
            if (Card != null)
            {
                _removed.Wait(10000);
            }
            Reader.StopSmartCardMonitor();
            Reader.WaitForStop();
            Card?.Dispose();
        }
    }
}
