using System.Collections.Generic;
using HSUtils;
using SmartCardAccessProviders;

namespace SmartCardInfo
{
    /// <summary>
    /// A registry card together with the processor DLL entries it is associated with.
    /// </summary>
    public class SmartCardInfoAssociation
    {
        public SCardInfo SmartCardInformation { get; }
        public List<SmartCardDLLEntry> SmartCardDLLEntries { get; }

        public SmartCardInfoAssociation(SCardInfo scInfo, List<SmartCardDLLEntry> dllEntries)
        {
            SmartCardInformation = scInfo;
            SmartCardDLLEntries = dllEntries;
        }

        /// <summary>
        /// The associated DLL entry whose type is the card's preferred provider, if that type is in the mask.
        /// </summary>
        public CommonReturnCode GetPreferredSmartCardDLLEntry(SCardInterfaceProviderType providerTypes, out SmartCardDLLEntry outDLLEntry)
        {
            SCardInterfaceProviderType preferred = SmartCardInformation.PreferredProviderType & providerTypes;
            outDLLEntry = preferred == SCardInterfaceProviderType.UnknownInterfaceProviderType ? null :
                          SmartCardDLLEntries.Find(e => e.ProviderType == preferred);
            return outDLLEntry != null ? CommonReturnCode.OK : CommonReturnCode.NOT_FOUND;
        }
    }
}
