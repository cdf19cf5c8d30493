/*
 * Exercises the static SmartCardConfig registry functions against an inline XML registry holding
 * card series 5 and 6. Because the registry is process-wide static state, the constructor first
 * tears down any environment already loaded and then loads TestRegistry, so each test starts from
 * the XML as written. It also counts OnUpdateActiveSmartCards notifications, and Dispose unhooks
 * that handler and unloads the registry again. The last test leaves SmartCardConfig aside and
 * reads a settings document through XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using HSSmartCardRegistryXML;
using HSUtils;
using SelleMex;
using SmartCardAccessProviders;
using SmartCardAppletAssociations;
using SmartCardInfo;
using SmartCardPlatformConfig;
using Xunit;

namespace SelleMex.Tests
{
    /// <summary>
    /// SmartCardConfig registry jobs on a small registry given as XML text (plug-in DLLs missing: only a warning).
    /// </summary>
    public class RegistryTests : IDisposable
    {
        /// <summary>
        /// Series 5 lists the MW and CIV DLLs and has two applet sets, P11 as the PKCS#11 default
        /// and PIV bound to COMPATABILITY mode. Series 6 lists only the P11 DLL. One ATR is written
        /// with spaces and the other without.
        /// </summary>
        const string TestRegistry = @"<SmartCardRegistry ATRMode='COMPATABILITY'>
      <Container UniqueName='Test'>
        <DLLEntry UniqueID='T.MW' ProviderType='SMARTCARD_PROCESSOR_MIDDLEWARE' DLLPath='Missing.dll' ClassName='X' />
        <DLLEntry UniqueID='T.CIV' ProviderType='SMARTCARD_PROCESSOR_CIVAPI' DLLPath='Missing.dll' ClassName='X' />
        <DLLEntry UniqueID='T.P11' ProviderType='SMARTCARD_PROCESSOR_PKCS11CSP' DLLPath='Missing.dll' ClassName='X' />
      </Container>
      <SmartCard UniqueID='Test Dual Card' ATR='3B 04 01 02 03 04' CardSeries='5' CardSeriesString='Dual' Category='LEGACY' PreferredProviderType='Win10NGCProvider'>
        <AppletDefinitions PKCS11Default='P11'>
          <AppletSet UniqueID='P11'><Applet Name='PKCS15' /></AppletSet>
          <AppletSet UniqueID='PIV' ATRMode='COMPATABILITY'><Applet Name='PIV' /></AppletSet>
        </AppletDefinitions>
        <DLL UniqueID='T.MW' /><DLL UniqueID='T.CIV' />
      </SmartCard>
      <SmartCard UniqueID='Test P11 Card' ATR='3B0401020305' CardSeries='6' CardSeriesString='P11' Category='LEGACY' PreferredProviderType='PKCS11Provider'>
        <DLL UniqueID='T.P11' />
      </SmartCard>
    </SmartCardRegistry>";

        /// <summary>
        /// xUnit creates a new class instance for each test, so this count starts at zero in every
        /// test.
        /// </summary>
        int _updates;

        public RegistryTests()
        {
            // Without this guard, a second load would return SmartCardError, as the first test
            // shows.
            if (SmartCardConfig._initialized)
                SmartCardConfig.UninitializeSmartCardEnvironment();
            Assert.Equal(CommonReturnCode.NoError, SmartCardConfig.InitialiseSmartCardEnvironment(TestRegistry, SmartCardConfigOptions.InitializeSmartCardAPI));
            // The handler is attached only after loading, so the initialisation itself is never
            // counted.
            SmartCardConfig.OnUpdateActiveSmartCards = (s, e) => _updates++;
        }

        public void Dispose()
        {
            // Detaching first means the static event no longer holds a reference to this disposed
            // instance.
            SmartCardConfig.OnUpdateActiveSmartCards = null;
            SmartCardConfig.UninitializeSmartCardEnvironment();
        }

        /// <summary>
        /// Looks the card up again on every access, so it always reflects the current registry;
        /// Find gives null if series 5 is absent.
        /// </summary>
        static SCardInfo Dual => SmartCardConfig.SmartCardRegistry.SCardInfoReg.Find(c => c.CardSeries == 5);
        /// <summary>
        /// If the active definition is not an AssociatedSmartCardApplets, the cast yields null and
        /// reading UniqueID throws.
        /// </summary>
        static string ActiveSet(SCardInfo si) => (si.CardFeatures.ActiveAppletDefinition as AssociatedSmartCardApplets).UniqueID;

        [Fact]
        public void InitialiseAndUninitialiseKeepTheirState()
        {
            var loaded = SmartCardConfig.SmartCardRegistry;
            Assert.Equal(2, loaded.SCardInfoReg.Count);
            // The spaced ATR '3B 04 01 02 03 04' is stored with its spaces removed.
            Assert.Equal("3B0401020304", Dual.ATR);
            // A load while already loaded fails, and Assert.Same shows it left the existing
            // registry object in place.
            Assert.Equal(CommonReturnCode.SmartCardError, SmartCardConfig.InitialiseSmartCardEnvironment(TestRegistry, SmartCardConfigOptions.InitializeSmartCardAPI));
            Assert.Same(loaded, SmartCardConfig.SmartCardRegistry);

            Assert.Equal(CommonReturnCode.NoError, SmartCardConfig.UninitializeSmartCardEnvironment());
            Assert.Null(SmartCardConfig.SmartCardRegistry);
            // A second unload reports its own code rather than NoError.
            Assert.Equal(CommonReturnCode.SmartCardEnvironmentAlreadyUninitialized, SmartCardConfig.UninitializeSmartCardEnvironment());

            // The single-argument overload takes a path, so a missing file must fail; the next
            // line fails on truncated XML text.
            Assert.NotEqual(CommonReturnCode.NoError, SmartCardConfig.InitialiseSmartCardEnvironment("/nonexistent/registry.xml"));
            Assert.NotEqual(CommonReturnCode.NoError, SmartCardConfig.InitialiseSmartCardEnvironment("<SmartCardRegistry><SmartCard", SmartCardConfigOptions.InitializeSmartCardAPI));
            // Failed loads must not leave the environment marked as loaded.
            Assert.False(SmartCardConfig._initialized);

            // The registry file next to the test binaries must load with each of its three
            // entries' Tag implementing the plug-in interface.
            string shipped = Path.Combine(AppContext.BaseDirectory, "SmartCardRegistry.xml");
            Assert.Equal(CommonReturnCode.NoError, SmartCardConfig.InitialiseSmartCardEnvironment(shipped));
            var entries = SmartCardConfig.SmartCardRegistry.SCardDLLEntryReg[0].SmartCardDLLEntries;
            Assert.Equal(3, entries.Count);
            Assert.All(entries, e => Assert.IsAssignableFrom<HSSmartCardProcessor.ISCardProcessorPlugin>(e.Tag));
            Assert.Equal(CommonReturnCode.NoError, SmartCardConfig.UninitializeSmartCardEnvironment());
            // Restores the state the constructor set up, so Dispose has a loaded environment to
            // unload.
            Assert.Equal(CommonReturnCode.NoError, SmartCardConfig.InitialiseSmartCardEnvironment(TestRegistry, SmartCardConfigOptions.InitializeSmartCardAPI));
        }

        [Fact]
        public void QueriesFindProvidersBySeriesAndUniqueID()
        {
            // Comes straight from the PreferredProviderType attribute of series 6.
            Assert.Equal(CommonReturnCode.NoError, SmartCardConfig.GetPrefferedSmartCardProcessorByCardSeries(6, out var preferred));
            Assert.Equal(SCardInterfaceProviderType.PKCS11Provider, preferred);

            Assert.Equal(CommonReturnCode.NoError, SmartCardConfig.GetSmartCardInterfaceProvidersByUniqueID("Test Dual Card", false, out var exact));
            // Exact lookup yields one pair whose providers follow the order of the card's DLL
            // elements, MW then CIV.
            Assert.Equal(new[] { SCardInterfaceProviderType.SMARTCARD_PROCESSOR_MIDDLEWARE, SCardInterfaceProviderType.SMARTCARD_PROCESSOR_CIVAPI }, exact.Single().Value);
            // A case mismatch is reported as InvalidArgument rather than as an empty success.
            Assert.Equal(CommonReturnCode.InvalidArgument, SmartCardConfig.GetSmartCardInterfaceProvidersByUniqueID("test dual card", false, out _));
            Assert.Equal(CommonReturnCode.NoError, SmartCardConfig.GetSmartCardInterfaceProvidersByUniqueID("test dual card", true, out var insensitive));
            Assert.Equal("Test Dual Card", insensitive.Single().Key);
            // The trailing true turns on substring matching, so "Card" matches both unique IDs.
            Assert.Equal(CommonReturnCode.NoError, SmartCardConfig.GetSmartCardInterfaceProvidersByUniqueID("Card", false, out var partial, true));
            Assert.Equal(2, partial.Count);
            // A whitespace-only name is rejected even with case-insensitive matching on.
            Assert.Equal(CommonReturnCode.InvalidArgument, SmartCardConfig.GetSmartCardInterfaceProvidersByUniqueID(" ", true, out _));

            // This returns the provider type of the DLL entry for series 6, not its preferred
            // type; series 0 is rejected with a null result.
            Assert.Equal(CommonReturnCode.NoError, SmartCardConfig.GetMatchingSmartCardInterfaceProviderByCardSeries(6, out var matching));
            Assert.Equal(SCardInterfaceProviderType.SMARTCARD_PROCESSOR_PKCS11CSP, matching.Single());
            Assert.Equal(CommonReturnCode.InvalidArgument, SmartCardConfig.GetMatchingSmartCardInterfaceProviderByCardSeries(0, out matching));
            Assert.Null(matching);
        }

        [Fact]
        public void PreferredProviderUpdatesSelectTheAppletSet()
        {
            // With Win10NGCProvider preferred, the active set is the PKCS11Default one.
            Assert.Equal("P11", ActiveSet(Dual));
            Assert.Equal(CommonReturnCode.NoError, SmartCardConfig.UpdateSmartCardPreferredInterfaceProviderByCardSeries(5, SCardInterfaceProviderType.PIVProvider));
            Assert.Equal(SCardInterfaceProviderType.PIVProvider, Dual.PreferredProviderType);
            Assert.Equal("PIV", ActiveSet(Dual));
            // A single preferred-provider update raises exactly one notification.
            Assert.Equal(1, _updates);

            Assert.Equal(CommonReturnCode.NoError, SmartCardConfig.UpdateSmartCardPreferredInterfaceProviderByCardSeries(5, SCardInterfaceProviderType.Win10NGCProvider));
            Assert.Equal("P11", ActiveSet(Dual));
            Assert.Equal(CommonReturnCode.InvalidArgument, SmartCardConfig.UpdateSmartCardPreferredInterfaceProviderByCardSeries(5, SCardInterfaceProviderType.UnknownInterfaceProviderType));
            // Series 5 lists no PKCS11 DLL, and this call fails without changing the preferred
            // type, as the next assertion shows.
            Assert.NotEqual(CommonReturnCode.NoError, SmartCardConfig.UpdateSmartCardPreferredInterfaceProviderByCardSeries(5, SCardInterfaceProviderType.PKCS11Provider));
            Assert.Equal(SCardInterfaceProviderType.Win10NGCProvider, Dual.PreferredProviderType);

            // Case-insensitive substring matching lets "dual" select "Test Dual Card".
            Assert.Equal(CommonReturnCode.NoError, SmartCardConfig.UpdateSmartCardInterfaceProviderByUniqueID("dual", true, SCardInterfaceProviderType.PIVProvider, true));
            Assert.Equal(SCardInterfaceProviderType.PIVProvider, Dual.PreferredProviderType);
            Assert.NotEqual(CommonReturnCode.NoError, SmartCardConfig.UpdateSmartCardInterfaceProviderByUniqueID("No Such Card", false, SCardInterfaceProviderType.PIVProvider));
        }

        [Fact]
        public void ATRModeAndPKCS11AppletUpdatesSwitchTheActiveSet()
        {
            Assert.Equal(CommonReturnCode.NoError, SmartCardConfig.UpdateSmartCardInterfaceProviderByUniqueID("Test Dual Card", false, SCardInterfaceProviderType.PIVProvider));
            Assert.Equal(CommonReturnCode.NoError, SmartCardConfig.UpdateAllSCardInfoObjectsWithNewATRMode(ATRMode.COMPATABILITY));
            Assert.Equal("PIV", ActiveSet(Dual));
            // Only one notification is counted across the provider update and the mode update
            // together.
            Assert.Equal(1, _updates);

            // The object-based and series-based calls alternate, and each switch moves between the
            // P11 set and the PIV set, which is bound to COMPATABILITY.
            Assert.Equal(CommonReturnCode.NoError, SmartCardConfig.UpdateSCardInfoObjectPKCS11ActiveApplet(Dual));
            Assert.Equal("P11", ActiveSet(Dual));
            Assert.Equal(CommonReturnCode.NoError, SmartCardConfig.UpdateSCardInfoObjectWithNewATRMode(Dual, ATRMode.COMPATABILITY));
            Assert.Equal("PIV", ActiveSet(Dual));
            Assert.Equal(CommonReturnCode.NoError, SmartCardConfig.UpdateSmartCardPKCS11ActiveAppletByCardSeries(5));
            Assert.Equal("P11", ActiveSet(Dual));
            Assert.Equal(CommonReturnCode.NoError, SmartCardConfig.UpdateSCardInfoByCardSeriesWithNewATRMode(5, ATRMode.COMPATABILITY));
            Assert.Equal("PIV", ActiveSet(Dual));

            // An unknown ATR mode and a null card object are both rejected as InvalidArgument.
            Assert.Equal(CommonReturnCode.InvalidArgument, SmartCardConfig.UpdateSCardInfoByCardSeriesWithNewATRMode(5, ATRMode.UnknownATRMode));
            Assert.Equal(CommonReturnCode.InvalidArgument, SmartCardConfig.UpdateSCardInfoObjectWithNewATRMode(null, ATRMode.COMPATABILITY));
        }

        [Fact]
        public void SettingsFileReadsBackThroughXmlSerializer()
        {
            // The first card carries an association with an ATRMode attribute; the second has only
            // CardFeatures and no Associations.
            const string settings = @"<SmartCardUtility><SmartCardDetails>
      <SmartCard><ID>1</ID><ATR>3B0450313101</ATR><CardSeries>1</CardSeries>
        <Associations><Association><AssociatedCardDllID ATRMode='COMPATABILITY'>StandIn.PKCS11</AssociatedCardDllID></Association></Associations></SmartCard>
      <SmartCard><ID>2</ID><ATR>3B044D574C01</ATR><CardSeries>2</CardSeries><CardFeatures><MaxCertificates>4</MaxCertificates></CardFeatures></SmartCard>
    </SmartCardDetails></SmartCardUtility>";
            var read = (SelleMex.Serializer.SmartCardUtility)new XmlSerializer(typeof(SelleMex.Serializer.SmartCardUtility)).Deserialize(new StringReader(settings));
            Assert.Equal(2, read.SmartCardDetails.SmartCard.Length);
            var dll = read.SmartCardDetails.SmartCard[0].Associations.Association[0].AssociatedCardDllId;
            // The element text maps to Value and the attribute maps to AtrMode, compared together
            // as one tuple.
            Assert.Equal(("StandIn.PKCS11", "COMPATABILITY"), (dll.Value, dll.AtrMode));
            Assert.Equal(4, read.SmartCardDetails.SmartCard[1].CardFeatures.MaxCertificates);
            // A missing Images element deserialises to null, not to an empty object.
            Assert.Null(read.Images);
        }
    }
}
