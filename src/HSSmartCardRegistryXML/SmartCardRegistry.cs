/*
 * Holds the parsed card definitions and processor DLL containers, and answers lookups over them by
 * ATR, card series and UniqueID. A card's provider types are not stored on the card. They are
 * derived each time by resolving its DLLEntryIDs against every container, and the
 * preferred-provider setters accept only a type found that way. Lookups by series take the first
 * card in list order, while UniqueID lookups may return several cards.
 */
using System;
using System.Collections.Generic;
using HSUtils;
using SmartCardAccessProviders;
using SmartCardInfo;

namespace HSSmartCardRegistryXML
{
    public enum SmartCardConfigOptions
    {
        InitializeSmartCardAPI = 0
    }

    /// <summary>
    /// initializeSmartCardRegistry and uninitializeSmartCardRegistry call this with the loaded
    /// registry, and its result becomes their return code.
    /// </summary>
    public delegate CommonReturnCode SmartCardRegistryCallback(SmartCardRegistry scReg);

    /// <summary>
    /// The loaded card registry: card definitions and processor DLL entries.
    /// </summary>
    public class SmartCardRegistry
    {
        public List<SCardInfo> SCardInfoReg { get; } = new List<SCardInfo>();
        public List<SmartCardDLLContainerEntry> SCardDLLEntryReg { get; } = new List<SmartCardDLLContainerEntry>();

        /// <summary>
        /// The card with this ATR (hex; spaces and case ignored), or null.
        /// </summary>
        public SCardInfo FindSCardInfoByATR(string atrHex)
        {
            string atr = NormaliseATR(atrHex);
            // When two cards share an ATR, the first one in load order wins; stored ATRs were
            // normalised the same way during loading.
            return SCardInfoReg.Find(si => si.ATR == atr);
        }

        public static string NormaliseATR(string atrHex)
        {
            // Example: "3b 8f 80" becomes "3B8F80", and null becomes an empty string. Only spaces
            // are removed, not other separators.
            return (atrHex ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
        }

        public CommonReturnCode GetSmartCardPreferredInterfaceProviderByCardSeries(uint series, out SCardInterfaceProviderType outProvider)
        {
            SCardInfo si = SCardInfoReg.Find(s => s.CardSeries == series);
            // When no card has that series, the out value is UnknownInterfaceProviderType.
            outProvider = si?.PreferredProviderType ?? SCardInterfaceProviderType.UnknownInterfaceProviderType;
            return si != null ? CommonReturnCode.NoError : CommonReturnCode.NOT_FOUND;
        }

        public CommonReturnCode GetSmartCardInterfaceProvidersByUniqueID(string uniqueID, bool caseInsensitive,
            out List<KeyValuePair<string, List<SCardInterfaceProviderType>>> outProviderTypes, bool partialMatch)
        {
            outProviderTypes = new List<KeyValuePair<string, List<SCardInterfaceProviderType>>>();
            // Each matching card becomes one pair: its UniqueID and its derived provider list. The
            // list is empty when none of the card's DLL IDs resolve.
            foreach (SCardInfo si in FindByUniqueID(uniqueID, caseInsensitive, partialMatch))
                outProviderTypes.Add(new KeyValuePair<string, List<SCardInterfaceProviderType>>(si.UniqueID, GetProviderTypes(si)));
            return outProviderTypes.Count > 0 ? CommonReturnCode.NoError : CommonReturnCode.NOT_FOUND;
        }

        public CommonReturnCode GetMatchingSmartCardInterfaceProvidersBySmartCardSeries(uint cardSeries, out List<SCardInterfaceProviderType> outProviderTypes)
        {
            SCardInfo si = SCardInfoReg.Find(s => s.CardSeries == cardSeries);
            outProviderTypes = si != null ? GetProviderTypes(si) : null;
            return si != null ? CommonReturnCode.NoError : CommonReturnCode.NOT_FOUND;
        }

        public CommonReturnCode SetSmartCardPreferredInterfaceProviderByUniqueID(string uniqueID, bool caseInsensitive, SCardInterfaceProviderType type, bool partialMatch)
        {
            return SetPreferredProvider(FindByUniqueID(uniqueID, caseInsensitive, partialMatch), type);
        }

        public CommonReturnCode SetSmartCardPreferredInterfaceProviderByCardSeries(uint cardSeries, SCardInterfaceProviderType type)
        {
            return SetPreferredProvider(SCardInfoReg.FindAll(s => s.CardSeries == cardSeries), type);
        }

        public CommonReturnCode GetSmartCardInfoAssociationBySCardInfo(SCardInfo scInfo, out SmartCardInfoAssociation outAssociation)
        {
            outAssociation = null;
            // A card that is not in SCardInfoReg, as judged by List.Contains, gives NOT_FOUND.
            if (scInfo == null || !SCardInfoReg.Contains(scInfo))
                return CommonReturnCode.NOT_FOUND;
            outAssociation = new SmartCardInfoAssociation(scInfo, GetDLLEntries(scInfo));
            return CommonReturnCode.OK;
        }

        private CommonReturnCode SetPreferredProvider(List<SCardInfo> cards, SCardInterfaceProviderType type)
        {
            if (cards.Count == 0)
                return CommonReturnCode.NOT_FOUND;
            // This is all-or-nothing: if any matched card lacks a DLL entry of the requested type,
            // no card changes and the result is NOT_AVAILABLE.
            if (cards.Exists(si => !GetProviderTypes(si).Contains(type)))
                return CommonReturnCode.NOT_AVAILABLE;
            cards.ForEach(si => si.PreferredProviderType = type);
            return CommonReturnCode.NoError;
        }

        private List<SCardInfo> FindByUniqueID(string uniqueID, bool caseInsensitive, bool partialMatch)
        {
            StringComparison cmp = caseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // A card with a null UniqueID never matches. Example: with partialMatch and
            // caseInsensitive, "piv" matches both "PIV-A" and "MyPiv".
            return SCardInfoReg.FindAll(si => si.UniqueID != null &&
                                              (partialMatch ? si.UniqueID.Contains(uniqueID, cmp) : si.UniqueID.Equals(uniqueID, cmp)));
        }

        private List<SmartCardDLLEntry> GetDLLEntries(SCardInfo scInfo)
        {
            List<SmartCardDLLEntry> entries = new List<SmartCardDLLEntry>();
            foreach (SmartCardDLLContainerEntry container in SCardDLLEntryReg)
                entries.AddRange(container.SmartCardDLLEntries.FindAll(e => scInfo.DLLEntryIDs.Contains(e.UniqueID)));
            return entries;
        }

        private List<SCardInterfaceProviderType> GetProviderTypes(SCardInfo scInfo)
        {
            // The types keep that order and may repeat.
            return GetDLLEntries(scInfo).ConvertAll(e => e.ProviderType);
        }
    }
}
