/*
 * Formats a card definition or a processor DLL entry as a single log line. Null input gives a
 * placeholder text and ARGUMENT; otherwise the result is OK.
 */
using HSUtils;

namespace SmartCardInfo
{
    /// <summary>
    /// One-line descriptions of registry objects for the log.
    /// </summary>
    public static class DumpDetails
    {
        public static CommonReturnCode DumpSCardInfoToString(ISCardInfo scardInfo, out string outString)
        {
            if (scardInfo == null)
            {
                // outString is filled on the null path too, so the caller always gets a printable
                // line.
                outString = "SCardInfo: <null>";
                return CommonReturnCode.ARGUMENT;
            }
            // ATR and preferred provider are added only for the concrete SCardInfo class; other
            // ISCardInfo implementations show series and category only.
            outString = "SCardInfo: Series=" + scardInfo.CardSeries + " (" + scardInfo.CardSeriesString + "), Category=" + scardInfo.Category
                        + ((scardInfo is SCardInfo info) ? ", ATR=" + info.ATR + ", PreferredProvider=" + info.PreferredProviderType : "");
            return CommonReturnCode.OK;
        }

        public static CommonReturnCode DumpSmartCardDLLEntryToString(SmartCardDLLEntry dllEntry, out string outString)
        {
            if (dllEntry == null)
            {
                outString = "SmartCardDLLEntry: <null>";
                return CommonReturnCode.ARGUMENT;
            }
            // Loaded only reports whether Tag is non-null; the type of the object held there is
            // not checked.
            outString = "SmartCardDLLEntry: UniqueID=" + dllEntry.UniqueID + ", ProviderType=" + dllEntry.ProviderType + ", DLL=" + dllEntry.DLLPath
                        + ", Class=" + dllEntry.ClassName + ", Loaded=" + (dllEntry.Tag != null);
            return CommonReturnCode.OK;
        }
    }
}
