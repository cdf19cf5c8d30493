/*
 * Maps an XML settings document whose root element is SmartCardUtility onto plain classes that
 * XmlSerializer can read and write. The root holds logging, debug, image, advanced and card-detail
 * sections. Card details hold repeated SmartCard entries, each with features and a set of
 * associations whose AssociatedCardDllID element carries text plus an ATRMode attribute. XML names
 * come from the attributes, not the C# property names, so renaming a property keeps the file
 * format while editing an attribute string changes it. Nothing here validates values; absent
 * elements leave references null, integers zero and booleans false.
 */
using System;
using System.Xml.Serialization;

namespace SelleMex.Serializer
{
    /// <summary>
    /// The root element must be named SmartCardUtility, or XmlSerializer refuses to deserialize the
    /// document as this type.
    /// </summary>
    [XmlRootAttribute("SmartCardUtility")]
    [Serializable]
    public class SmartCardUtility
    {
        [XmlElementAttribute("Logging")]
        public Logging Logging
        {
            get;
            set;
        }
        [XmlElementAttribute("Debug")]
        public Debug Debug
        {
            get;
            set;
        }
        /// <summary>
        /// With IsNullable false, a null Images is left out of written XML rather than written as
        /// an element marked nil.
        /// </summary>
        [XmlElementAttribute("Images", IsNullable = false)]
        public Images Images
        {
            get;
            set;
        }
        /// <summary>
        /// With IsNullable true, a null SmartCardDetails is written as an empty element marked
        /// xsi:nil="true", and such an element reads back as null.
        /// </summary>
        [XmlElementAttribute("SmartCardDetails", IsNullable = true)]
        public SmartCardDetails SmartCardDetails
        {
            get;
            set;
        }
        [XmlElementAttribute("Advanced")]
        public Advanced Advanced
        {
            get;
            set;
        }
    }

    [Serializable]
    public class Advanced
    {
        [XmlElementAttribute("AdministrativeMode")]
        public Boolean AdministrativeMode
        {
            get;
            set;
        }
        [XmlElementAttribute("AccessCode")]
        public String AccessCode
        {
            get;
            set;
        }
    }

    [Serializable]
    public class SmartCardDetails
    {
        /// <summary>
        /// XmlElement on an array means each card is a SmartCard element repeated directly inside
        /// SmartCardDetails, with no extra wrapper element.
        /// </summary>
        [XmlElementAttribute("SmartCard")]
        public SmartCard[] SmartCard
        {
            get;
            set;
        }
    }

    [Serializable]
    public class SmartCard
    {
        /// <summary>
        /// Integer elements must contain text that parses as an Int32, otherwise deserialization
        /// throws.
        /// </summary>
        [XmlElementAttribute("ID")]
        public Int32 Id
        {
            get;
            set;
        }
        [XmlElementAttribute("ATR")]
        public String Atr
        {
            get;
            set;
        }
        [XmlElementAttribute("Manufacturer")]
        public String Manufacturer
        {
            get;
            set;
        }
        [XmlElementAttribute("CardType")]
        public String CardType
        {
            get;
            set;
        }
        [XmlElementAttribute("CardSeries")]
        public Int32 CardSeries
        {
            get;
            set;
        }
        [XmlElementAttribute("CardSeriesDescription")]
        public String CardSeriesDescription
        {
            get;
            set;
        }
        [XmlElementAttribute("Associations")]
        public Associations Associations
        {
            get;
            set;
        }
        [XmlElementAttribute("CardFeatures")]
        public CardFeatures CardFeatures
        {
            get;
            set;
        }
    }

    [Serializable]
    public class CardFeatures
    {
        [XmlElementAttribute("MaxCertificates")]
        public Int32 MaxCertificates
        {
            get;
            set;
        }
        /// <summary>
        /// Key sizes are kept as one unparsed string; any splitting or conversion is left to the
        /// code that reads it.
        /// </summary>
        [XmlElementAttribute("KeySizes")]
        public string KeySizes
        {
            get;
            set;
        }

    }

    [Serializable]
    public class Associations
    {
        /// <summary>
        /// Each Association is a repeated element directly under Associations, in the same way
        /// cards repeat under SmartCardDetails.
        /// </summary>
        [XmlElementAttribute("Association")]
        public Association[] Association
        {
            get;
            set;
        }
    }

    [Serializable]
    public class Association
    {
        [XmlElementAttribute("AssociatedCardDllID")]
        public AssociatedCardDllId AssociatedCardDllId
        {
            get;
            set;
        }
    }

    [Serializable]
    public class AssociatedCardDllId
    {
        /// <summary>
        /// XmlText maps the element's inner text to Value while AtrMode comes from its attribute,
        /// e.g. &lt;AssociatedCardDllID ATRMode="m"&gt;d&lt;/AssociatedCardDllID&gt; gives Value
        /// "d" and AtrMode "m".
        /// </summary>
        [XmlTextAttribute]
        public String Value
        {
            get;
            set;
        }
        [XmlAttributeAttribute("ATRMode")]
        public String AtrMode
        {
            get;
            set;
        }
    }

    [Serializable]
    public class Images
    {
        [XmlElementAttribute("CardReaders")]
        public String CardReaders
        {
            get;
            set;
        }
        [XmlElementAttribute("SmartCards")]
        public String SmartCards
        {
            get;
            set;
        }

    }

    [Serializable]
    public class Logging
    {
        [XmlElementAttribute("LogFilePath")]
        public String LogFilePath
        {
            get;
            set;
        }
        [XmlElementAttribute("LogOptions")]
        public String LogOptions
        {
            get;
            set;
        }
        [XmlElementAttribute("SaveLast")]
        public String SaveLast
        {
            get;
            set;
        }
        [XmlElementAttribute("LogFilePathOTDLL")]
        public String LogFilePathOtDll
        {
            get;
            set;
        }
        [XmlElementAttribute("LogFilePathGEMDLL")]
        public String LogFilePathGemDll
        {
            get;
            set;
        }
    }

    [Serializable]
    public class Debug
    {
        [XmlElementAttribute("DebugConsole")]
        public String DebugConsole
        {
            get;
            set;
        }
        /// <summary>
        /// Width and height stay strings here, so converting them to numbers is up to the code that
        /// uses them.
        /// </summary>
        [XmlElementAttribute("DebugConsoleWidth")]
        public String DebugConsoleWidth
        {
            get;
            set;
        }
        [XmlElementAttribute("DebugConsoleHeight")]
        public String DebugConsoleHeight
        {
            get;
            set;
        }
    }
}
