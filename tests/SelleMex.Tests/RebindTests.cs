using SmartCardAccessProviders;
using SmartCardPlatformConfig;
using Xunit;
using RC = HSUtils.CommonReturnCode;

namespace SelleMex.Tests
{
    /// <summary>
    /// A live card follows its registry entry from the middleware to the CIV provider and back.
    /// </summary>
    public class RebindTests
    {
        const uint DualSeries = 3;

        [Fact]
        public void UpdateRebindsTheCardToTheNewPreferredProvider()
        {
            using LiveCard live = LiveCard.Insert("3B0452424401", 1);
            AgnosticSmartCard card = live.Card;
            Assert.Equal(RC.OK, card.GetSerialNumber(out string serial));
            Assert.StartsWith("MW", serial);
            try
            {
                Assert.Equal(RC.NoError, SmartCardConfig.UpdateSmartCardPreferredInterfaceProviderByCardSeries(DualSeries, SCardInterfaceProviderType.PIVProvider));
                Assert.Equal(RC.OK, card.Update());
                Assert.Equal(RC.OK, card.GetSerialNumber(out serial));
                Assert.StartsWith("CIV", serial);

                Assert.Equal(RC.NoError, SmartCardConfig.UpdateSmartCardPreferredInterfaceProviderByCardSeries(DualSeries, SCardInterfaceProviderType.Win10NGCProvider));
                bool consulted = false;
                card.OnCheckActiveATRMode = (out ATRMode mode) => { mode = ATRMode.COMPATABILITY; consulted = true; return RC.OK; };
                Assert.Equal(RC.OK, card.Update());
                Assert.True(consulted);
                Assert.Equal(RC.OK, card.GetSerialNumber(out serial));
                Assert.StartsWith("MW", serial);
            }
            finally
            {
                SmartCardConfig.UpdateSmartCardPreferredInterfaceProviderByCardSeries(DualSeries, SCardInterfaceProviderType.Win10NGCProvider);
            }
        }
    }
}
