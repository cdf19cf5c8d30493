/*
 * Checks that a live card follows its registry entry as the preferred provider for series 3
 * changes, by reading its serial number after each rebind. Each step first rewrites the global
 * SmartCardConfig entry and then calls card.Update; only after that does GetSerialNumber show the
 * new provider. The finally block resets the shared static registry so that later tests see the
 * default provider again.
 */
using System.Text.RegularExpressions;

using SmartCardAccessProviders;
using SmartCardPlatformConfig;
using Xunit;
using RC = HSUtils.CommonReturnCode;

namespace SelleMex.Tests
{
    /// <summary>
    /// A live card follows its registry entry from the middleware to the CIV provider, back, to the
    /// PKCS#11 provider (the token of "Virtual PCD 00 00") and back.
    /// </summary>
    public class RebindTests
    {
        /// <summary>
        /// The inserted card must belong to this series, or none of the provider updates below
        /// would reach it.
        /// </summary>
        const uint DualSeries = 3;

        [Fact]
        public void UpdateRebindsTheCardToTheNewPreferredProvider()
        {
            using LiveCard live = LiveCard.Insert("3B0452424401", 0);
            AgnosticSmartCard card = live.Card;
            Assert.Equal(RC.OK, card.GetSerialNumber(out string serial));
            // Before any update, the serial of the default provider starts with "MW".
            Assert.StartsWith("MW", serial);
            try
            {
                Assert.Equal(RC.NoError, SmartCardConfig.UpdateSmartCardPreferredInterfaceProviderByCardSeries(DualSeries, SCardInterfaceProviderType.PIVProvider));
                Assert.Equal(RC.OK, card.Update());
                Assert.Equal(RC.OK, card.GetSerialNumber(out serial));
                Assert.StartsWith("CIV", serial);

                Assert.Equal(RC.NoError, SmartCardConfig.UpdateSmartCardPreferredInterfaceProviderByCardSeries(DualSeries, SCardInterfaceProviderType.Win10NGCProvider));
                bool consulted = false;
                // The rebind consults this hook for the ATR mode, and the flag proves Update
                // actually called it.
                card.OnCheckActiveATRMode = (out ATRMode mode) => { mode = ATRMode.COMPATABILITY; consulted = true; return RC.OK; };
                Assert.Equal(RC.OK, card.Update());
                Assert.True(consulted);
                Assert.Equal(RC.OK, card.GetSerialNumber(out serial));
                Assert.StartsWith("MW", serial);

                Assert.Equal(RC.NoError, SmartCardConfig.UpdateSmartCardPreferredInterfaceProviderByCardSeries(DualSeries, SCardInterfaceProviderType.PKCS11Provider));
                Assert.Equal(RC.OK, card.Update());
                Assert.Equal(RC.OK, card.GetSerialNumber(out serial));
                // The expected serial is the first run of non-space characters after "Serial
                // Number:" in the token info text.
                Assert.Equal(Regex.Match(Pkcs11CardTests.TokenInfo(), @"Serial Number:\s*(\S+)").Groups[1].Value, serial);

                Assert.Equal(RC.NoError, SmartCardConfig.UpdateSmartCardPreferredInterfaceProviderByCardSeries(DualSeries, SCardInterfaceProviderType.Win10NGCProvider));
                Assert.Equal(RC.OK, card.Update());
                Assert.Equal(RC.OK, card.GetSerialNumber(out serial));
                Assert.StartsWith("MW", serial);
            }
            finally
            {
                // The return value is ignored here so that cleanup cannot hide the assertion that
                // actually failed.
                SmartCardConfig.UpdateSmartCardPreferredInterfaceProviderByCardSeries(DualSeries, SCardInterfaceProviderType.Win10NGCProvider);
            }
        }
    }
}
