using System;
using System.Collections.Generic;

using HSSmartCardRegistryXML;
using HSUtils;
using SmartCardInfo;

namespace HSWinSCard
{
    /// <summary>
    /// One reader and the card in it: reader name, type and hardware properties, the card's ATR and
    /// its registry entry (CardInfo is null when the ATR is not in the registry).
    /// </summary>
    public class SCardReaderAttribs
    {
        public SCardReaderAttribs(string cardReaderName, Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> hardwareProperties = null)
        {
            CardReaderName = cardReaderName;
            CrdRdrTypeID = (uint)(cardReaderName.Contains("Virtual", StringComparison.OrdinalIgnoreCase) ? SCardReaderType.VIRTUAL : SCardReaderType.USB);
            StrDevInstID = "PCSC\\" + cardReaderName.Replace(' ', '_');
            HardwareProperties = hardwareProperties != null
                ? new Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object>(hardwareProperties)
                : new Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object>();
            HardwareProperties.TryAdd(HSSetupDiGetDeviceRegistryPropertyEnum.SPDRP_DEVICEDESC, cardReaderName);
            HardwareProperties.TryAdd(HSSetupDiGetDeviceRegistryPropertyEnum.SPDRP_FRIENDLYNAME, cardReaderName);
        }

        public string CardReaderName { get; }
        public uint CrdRdrTypeID { get; }
        public string StrDevInstID { get; }
        public Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> HardwareProperties { get; }

        /// <summary>The card's ATR bytes (null while no card has been read).</summary>
        public byte[] ATR { get; private set; }
        /// <summary>The card's ATR as upper-case hex without spaces.</summary>
        public string ATRString { get; private set; }
        public ISCardInfo CardInfo { get; private set; }

        /// <summary>
        /// Reads the ATR of the connected card and looks the card up in the loaded registry.
        /// </summary>
        public SCardFunctionReturnCodes UpdateATRAndSCardInfo(IntPtr hCard)
        {
            var rc = WinSCard.SCardGetATR(hCard, out var atr);
            ATR = atr;
            ATRString = atr == null ? null : Convert.ToHexString(atr);
            CardInfo = ATRString == null ? null : SmartCardConfigXMLUtils.smartCardRegistry?.FindSCardInfoByATR(ATRString);
            return rc;
        }

        /// <summary>
        /// Refreshes the card attributes (e.g. after a reset).
        /// </summary>
        public SCardFunctionReturnCodes UpdateAttribs(IntPtr hCard)
        {
            return UpdateATRAndSCardInfo(hCard);
        }
    }
}
