// Namespaces that the first-commit files import but take nothing from.
namespace PrilaRaProcessor { }
namespace HSSmartCardEnumerationAPI { }
namespace HSSmartCardTxRxAPI { }
namespace HSSmartCardRegistryXML.SmartCardDB.PIVCIV { }
namespace SelleMex.SmartCardSpec { }
namespace SelleMex.SmartCardStrings { }
