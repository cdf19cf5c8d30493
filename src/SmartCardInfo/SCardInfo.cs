using System.Collections.Generic;
using SCardCategories;
using SmartCardAccessProviders;
using SmartCardAppletAssociations;

namespace SmartCardInfo
{
    /// <summary>
    /// An applet of a card.
    /// </summary>
    public interface IAppletInfo
    {
        string Name { get; }
    }

    public class AppletInfo : IAppletInfo
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// The applet sets a card offers and the one in use.
    /// </summary>
    public class SCardFeatures
    {
        public AppletDefinitions AvailableAppletDefinitions { get; } = new AppletDefinitions();
        public ISupportedApplets ActiveAppletDefinition { get; set; }
    }

    public interface ISCardInfo
    {
        SCardFeatures CardFeatures { get; }
        SCardCategory Category { get; }
        string CardSeriesString { get; }
        uint CardSeries { get; }
    }

    /// <summary>
    /// A card definition of the registry, found by its ATR.
    /// </summary>
    public class SCardInfo : ISCardInfo
    {
        public string UniqueID { get; set; }
        /// <summary>
        /// Upper-case hex without spaces.
        /// </summary>
        public string ATR { get; set; }
        public SCardFeatures CardFeatures { get; } = new SCardFeatures();
        public SCardCategory Category { get; set; }
        public string CardSeriesString { get; set; }
        public uint CardSeries { get; set; }
        public SCardInterfaceProviderType PreferredProviderType { get; set; }
        /// <summary>
        /// Unique IDs of the processor DLL entries this card can be driven through.
        /// </summary>
        public List<string> DLLEntryIDs { get; } = new List<string>();
    }

    /// <summary>
    /// One processor plug-in DLL of the registry; Tag holds the loaded plug-in.
    /// </summary>
    public class SmartCardDLLEntry
    {
        public string UniqueID { get; set; }
        public string DLLPath { get; set; }
        public string ClassName { get; set; }
        public Dictionary<string, string> Settings { get; } = new Dictionary<string, string>();
        public SCardInterfaceProviderType ProviderType { get; set; }
        public object Tag { get; set; }
    }

    public class SmartCardDLLContainerEntry
    {
        public string UniqueName { get; set; }
        public List<SmartCardDLLEntry> SmartCardDLLEntries { get; } = new List<SmartCardDLLEntry>();
    }

    public class SmartCardConfigContainer
    {
        public SCardInfo smartCardInfo;
        public SmartCardDLLEntry activeSmartCardProcessor;
        public object tag;
    }

    public enum UnknownSmartCardSeries
    {
        IDPrime = 1
    }
}
