using System;
using System.Collections.Generic;
using HSUtils;
using SmartCardInfo;

namespace HSSmartCardProcessor
{
    [Flags]
    public enum SCardProcessorFlags
    {
        NONE = 0
    }

    [Flags]
    public enum SCardProcessorPluginFlags
    {
        NONE = 0,
        SCARD_SUPPORTS_ONGOING_INSTANCE_HANDLING = 1
    }

    /// <summary>
    /// A loaded processor plug-in. Its class has a constructor (string uniqueID, Dictionary&lt;string,string&gt; settings).
    /// </summary>
    public interface ISCardProcessorPlugin
    {
        SCardProcessorPluginFlags PluginFlags { get; }
        object GetProcessorInstance(Dictionary<string, string> instanceArguments = null, ISCardInfo cardInfo = null);
        CommonReturnCode ReleaseProcessorInstance(ref object processorInstance);
    }
}
