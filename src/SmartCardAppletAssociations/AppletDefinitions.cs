using System.Collections.Generic;
using SmartCardInfo;

namespace SmartCardAppletAssociations
{
    /// <summary>
    /// An applet set of a card.
    /// </summary>
    public interface ISupportedApplets
    {
        List<IAppletInfo> Applets { get; }
    }

    /// <summary>
    /// An applet set with its registry unique ID and the ATR mode it belongs to.
    /// </summary>
    public class AssociatedSmartCardApplets : ISupportedApplets
    {
        public List<IAppletInfo> Applets { get; } = new List<IAppletInfo>();
        public SmartCardPlatformConfig.ATRMode ATRMode { get; set; }
        public string UniqueID { get; set; }
    }

    /// <summary>
    /// The applet sets of a card, naming the one that PKCS#11 and middleware providers use.
    /// </summary>
    public class AppletDefinitions : List<ISupportedApplets>
    {
        public string PKCS11DefaultAppletDefinition { get; set; }
    }
}
