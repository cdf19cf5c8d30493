using System.Collections.Generic;
using HSUtils;
using HSWinSCard;

namespace SmartCardInfo
{
    /// <summary>
    /// Base of every card processor that a plug-in hands out.
    /// </summary>
    public interface ISCardProcessor
    {
        bool ReadOnly { get; }
        bool IsInitialized { get; }
        HSSmartCardProcessor.ISCardProcessorPlugin Parent { get; set; }
        HSSmartCardProcessor.SCardProcessorFlags ProcessorFlags { get; set; }
        SCardReaderAttribs CardReaderAttribs { get; }
        CommonReturnCode InitializeProcessor(Dictionary<string, string> instanceArguments = null);
        CommonReturnCode UninitializeProcessor();
    }
}
