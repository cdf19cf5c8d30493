/*
 * Parses the card registry XML into a SmartCardRegistry and keeps it, with the ATR mode, in static
 * properties shared by the whole process. initializeSmartCardRegistry builds the containers and
 * cards through ReadRegistry and ReadCard, publishes them, then runs the create callback.
 * uninitializeSmartCardRegistry later hands the same registry to the free callback and clears it.
 * Read errors and malformed content become return codes, and the registry published before stays
 * in place.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using HSUtils;
using NLog;
using SmartCardAccessProviders;
using SmartCardAppletAssociations;
using SmartCardInfo;

namespace HSSmartCardRegistryXML
{
    /// <summary>
    /// Loads the card registry from XML and keeps it for the whole process.
    /// </summary>
    public static class SmartCardConfigXMLUtils
    {
        /// <summary>
        /// This is null until a load succeeds, and null again after uninitialize;
        /// SCardReaderAttribs looks cards up through it.
        /// </summary>
        public static SmartCardRegistry smartCardRegistry { get; private set; }
        public static SmartCardPlatformConfig.ATRMode ActiveATRMode { get; private set; }

        /// <summary>
        /// It is stored at load time so that the matching free callback runs on uninitialize, and
        /// each successful load replaces it.
        /// </summary>
        private static SmartCardRegistryCallback _onFreeCachedDLLEntries;

        /// <summary>
        /// Loads the registry from a file path, or from XML text when the argument starts with '&lt;'.
        /// Only DLL entries of the given provider types are kept. The create callback runs on the
        /// loaded registry; the free callback is kept for uninitializeSmartCardRegistry.
        /// </summary>
        public static CommonReturnCode initializeSmartCardRegistry(string xmlFilePathOrString, SmartCardConfigOptions options,
            SCardInterfaceProviderType providerTypes, SmartCardRegistryCallback onCreateDLLCacheEntries,
            SmartCardRegistryCallback onFreeCachedDLLEntries)
        {
            if (string.IsNullOrWhiteSpace(xmlFilePathOrString))
                return CommonReturnCode.InvalidArgument;
            SmartCardRegistry registry;
            SmartCardPlatformConfig.ATRMode atrMode;
            try
            {
                string text = xmlFilePathOrString.TrimStart();
                // Leading whitespace is ignored only for the '<' test; a file path is loaded from
                // the untrimmed argument.
                XElement root = text.StartsWith("<") ? XElement.Parse(text) : XElement.Load(xmlFilePathOrString);
                // A missing ATRMode attribute falls back to COMPATABILITY; an unknown name throws
                // ArgumentException and ends as InvalidArgument.
                atrMode = Enum.Parse<SmartCardPlatformConfig.ATRMode>((string)root.Attribute("ATRMode") ?? "COMPATABILITY");
                registry = ReadRegistry(root, providerTypes, atrMode);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A missing file (FileNotFoundException is an IOException) and a permission error
                // both map to NOT_FOUND.
                LogManager.GetCurrentClassLogger()?.Error("Smart card registry could not be read: " + ex.Message);
                return CommonReturnCode.NOT_FOUND;
            }
            catch (Exception ex) when (ex is XmlException || ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                // Missing required attributes end here too, because casting an absent attribute to
                // uint or parsing a null enum name throws an ArgumentException subtype.
                LogManager.GetCurrentClassLogger()?.Error("Smart card registry is malformed: " + ex.Message);
                return CommonReturnCode.InvalidArgument;
            }
            // The registry is published only after the whole document has parsed, so a failed load
            // never exposes a half-built registry.
            smartCardRegistry = registry;
            ActiveATRMode = atrMode;
            _onFreeCachedDLLEntries = onFreeCachedDLLEntries;
            // The callback's result becomes the return value, but the registry is already
            // published even when the callback reports an error.
            return onCreateDLLCacheEntries?.Invoke(registry) ?? CommonReturnCode.NoError;
        }

        /// <summary>
        /// Frees the cached DLL entries through the callback given at load time and drops the registry.
        /// </summary>
        public static CommonReturnCode uninitializeSmartCardRegistry()
        {
            if (smartCardRegistry == null)
                return CommonReturnCode.NOT_INITIALIZED;
            // The free callback sees the registry before it is dropped. Its code is returned after
            // both fields are cleared, whatever that code is.
            CommonReturnCode rc = _onFreeCachedDLLEntries?.Invoke(smartCardRegistry) ?? CommonReturnCode.NoError;
            smartCardRegistry = null;
            _onFreeCachedDLLEntries = null;
            return rc;
        }

        private static SmartCardRegistry ReadRegistry(XElement root, SCardInterfaceProviderType providerTypes, SmartCardPlatformConfig.ATRMode atrMode)
        {
            SmartCardRegistry registry = new SmartCardRegistry();
            foreach (XElement xContainer in root.Elements("Container"))
            {
                SmartCardDLLContainerEntry container = new SmartCardDLLContainerEntry { UniqueName = (string)xContainer.Attribute("UniqueName") };
                foreach (XElement xEntry in xContainer.Elements("DLLEntry"))
                {
                    SmartCardDLLEntry entry = new SmartCardDLLEntry
                    {
                        UniqueID = (string)xEntry.Attribute("UniqueID"),
                        ProviderType = Enum.Parse<SCardInterfaceProviderType>((string)xEntry.Attribute("ProviderType")),
                        DLLPath = (string)xEntry.Attribute("DLLPath"),
                        ClassName = (string)xEntry.Attribute("ClassName")
                    };
                    foreach (XElement xSetting in xEntry.Elements("Setting"))
                        entry.Settings[(string)xSetting.Attribute("Name")] = (string)xSetting.Attribute("Value");
                    // Provider types are compared as bit flags, so an entry is kept when any of
                    // its bits is among the requested types.
                    if ((entry.ProviderType & providerTypes) != 0)
                        container.SmartCardDLLEntries.Add(entry);
                }
                // A container is added even when the filter removed all of its entries.
                registry.SCardDLLEntryReg.Add(container);
            }
            foreach (XElement xCard in root.Elements("SmartCard"))
                registry.SCardInfoReg.Add(ReadCard(xCard, atrMode));
            return registry;
        }

        private static SCardInfo ReadCard(XElement xCard, SmartCardPlatformConfig.ATRMode atrMode)
        {
            SCardInfo si = new SCardInfo
            {
                UniqueID = (string)xCard.Attribute("UniqueID"),
                ATR = SmartCardRegistry.NormaliseATR((string)xCard.Attribute("ATR")),
                CardSeries = (uint)xCard.Attribute("CardSeries"),
                CardSeriesString = (string)xCard.Attribute("CardSeriesString"),
                Category = Enum.Parse<SCardCategories.SCardCategory>((string)xCard.Attribute("Category")),
                PreferredProviderType = Enum.Parse<SCardInterfaceProviderType>((string)xCard.Attribute("PreferredProviderType"))
            };
            // Example for the choice below: with PKCS11Default A and sets A and B, a non-PIV card
            // gets set A. A PIV card gets the first set whose ATRMode equals the registry mode.
            // When nothing matches, the card gets the first set.
            AppletDefinitions definitions = si.CardFeatures.AvailableAppletDefinitions;
            XElement xDefinitions = xCard.Element("AppletDefinitions");
            definitions.PKCS11DefaultAppletDefinition = (string)xDefinitions?.Attribute("PKCS11Default");
            // Without an AppletDefinitions element the loop runs over an empty array, and the card
            // has no applet sets.
            foreach (XElement xSet in xDefinitions?.Elements("AppletSet") ?? new XElement[0])
            {
                // A set without its own ATRMode gets UnknownATRMode for the PIV match below.
                AssociatedSmartCardApplets set = new AssociatedSmartCardApplets
                {
                    UniqueID = (string)xSet.Attribute("UniqueID"),
                    ATRMode = Enum.Parse<SmartCardPlatformConfig.ATRMode>((string)xSet.Attribute("ATRMode") ?? "UnknownATRMode")
                };
                foreach (XElement xApplet in xSet.Elements("Applet"))
                    set.Applets.Add(new AppletInfo { Name = (string)xApplet.Attribute("Name") });
                definitions.Add(set);
            }
            // The PKCS#11 default set is active unless the card prefers the PIV provider, which uses
            // the set of the registry's ATR mode.
            si.CardFeatures.ActiveAppletDefinition = definitions.Find(a => a is AssociatedSmartCardApplets set &&
                (si.PreferredProviderType == SCardInterfaceProviderType.PIVProvider
                    ? set.ATRMode == atrMode : set.UniqueID == definitions.PKCS11DefaultAppletDefinition))
                ?? (definitions.Count > 0 ? definitions[0] : null);
            // Each DLL child names a DLLEntry UniqueID; SmartCardRegistry resolves these IDs
            // against the containers whenever providers are asked for.
            foreach (XElement xDll in xCard.Elements("DLL"))
                si.DLLEntryIDs.Add((string)xDll.Attribute("UniqueID"));
            return si;
        }
    }
}
