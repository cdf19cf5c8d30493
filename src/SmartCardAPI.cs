using System;
using System.Collections.Generic;

using HSPKCS11Wrapper;
using HSWinSCard;
using HSWinSCardUtils;
using HSUtils;
using System.Security.Cryptography.X509Certificates;
using SmartCardInfo;

namespace SelleMex
{
    /// <summary>
    /// Delegate declaration for callback function informing when a SmartCardReader has been added to the system
    /// </summary>
    /// <param name="crdRdrDetails">SmartCardReader</param>
    public delegate void OnAddedCardReaderDelegate(SmartCardReader crdRdrDetails);

    /// <summary>
    /// Delegate declaration for callback function informing when card monitoring function has detected a SmartCard
    /// that has been inserted into a SCardReader.
    /// </summary>
    /// <param name="smartCard">SmartCard</param>
    public delegate void OnCardDectectedDelegate(SmartCard smartCard);

    /// <summary>
    /// Delegate declaration for callback function informing when card monitoring function has detected a SmartCard
    /// that has been removed from a SCardReader.
    /// </summary>
    /// <param name="smartCard">Removed SmartCard</param>
    /// <param name="status">Status of the SmartCard</param>
    public delegate void OnCardRemovedDelegate(SmartCard smartCard, SmartCardStatus status);

    /// <summary>
    /// Delegate declaration for callback function informing when a SmartCard has been reset
    /// </summary>
    /// <param name="disposition">New card state</param>
    /// <param name="hCardContext">Reset SmartCard's cardHandle</param>
    public delegate void OnCardResetDelegate(SCardDisposition disposition, IntPtr hCardContext);

    /// <summary>
    /// Delegate declaration for updating attributes (Serial no, Lifetime, ect...)
    /// </summary>
    public delegate void OnUpdatedAttributesDelegate();

    /// <summary>
    /// Delegate declaration for method of creating an inherited SmartCardReader type
    /// </summary>
    /// <param name="attribs">Smart Card reader attributes</param>
    /// <returns>SmartCardReader</returns>
    public delegate SmartCardReader OnCreateCardReaderDelegate(SCardReaderAttribs attribs);

    /// <summary>
    /// Delegate declaration for creating an inherited SmartCard type
    /// </summary>
    /// <param name="hCardContext">Smart Card context</param>
    /// <param name="cardRdr">Smart Card reader its inserted into</param>
    /// <param name="cardAttribs">Smart Card reader attributes</param>
    /// <returns>SmartCard</returns>
    public delegate SmartCard OnCreateSmartCardDelegate(IntPtr hCardContext, SmartCardReader cardRdr, SCardReaderAttribs cardAttribs);

    /// <summary>
    /// Delegate declaration for removing a SmartCardReader from the system
    /// </summary>
    public delegate void OnRemovedCardReaderDelegate(String readerName);

    /// <summary>
    /// Delegate declaration for the derived application to determine its current ATR mode and setup supported ATRs appropriately
    /// </summary>
    /// <param name="outATRMode">Out ATR Mode selected</param>
    public delegate CommonReturnCode OnCheckActiveATRModeDelegate(out  SmartCardPlatformConfig.ATRMode outATRMode);

    /// <summary>
    /// Enumeration describing the format of a certificate signing request
    /// </summary>
    public enum CSRFormat
    {
        /// <summary>
        /// Unknown format
        /// </summary>
        [StringValue("Unkown")]
        UNKNOWN = 0,

        /// <summary>
        /// PKCS#10 formatted request
        /// </summary>
        [StringValue("PKCS#10 Fomratted")]
        PKCS10 = 1,

        /// <summary>
        /// Request as BASE64 string
        /// </summary>
        [StringValue("BASE64 String")]
        BASE64STRING = 2,
    }

    /// <summary>
    /// Enumeration describing SmartCard monitoring types
    /// </summary>
    public enum SmartCardReaderMonitorType
    {
        /// <summary>
        /// Card monitor polls all SmartCard Readers currently attached to the system for feedback
        /// </summary>
        POLLING = 1,

        /// <summary>
        /// Card monitor started using a 'plug and play' method by registering with the OS
        /// </summary>
        PLUGANDPLAY = 2
    }

    /// <summary>
    /// Enumeration specifying the current stats of a SmartCard
    /// </summary>
    public enum SmartCardStatus
    {
        /// <summary>
        /// State when a SmartCard is not available or if its still in the process of being read
        /// </summary>
        UNKNOWN = 0,
        /// <summary>
        /// State when a SmartCard has been detected but not yet valid
        /// </summary>
        DETECTED = 1,
        /// <summary>
        /// State when the SmartCard has been detected but is still either in process of being read
        /// or an unsupported card type has been used
        /// </summary>
        INVALID = 2,
        /// <summary>
        /// State when the SmartCard has been detected but has reported a critical failure
        /// </summary>
        FAILURE = 3,
        /// <summary>
        /// State when the SmartCard has been detected but has been removed.
        /// </summary>
        REMOVED = 4
    }

    /// <summary>
    /// Enumeration to identify the type of R/W activity to or from a Smart Card
    /// </summary>
    [Flags]
    public enum SmartCardReadWriteState
    {
        /// <summary>
        /// Unknown state
        /// </summary>
        [StringValue("Unknown")]
        UNKNOWN = 0,

        /// <summary>
        /// No Smart Card detected in the reader
        /// </summary>
        [StringValue("No Smart Card")]
        NOCARD = 0x0001,

        /// <summary>
        /// Processing a smart card data read
        /// </summary>
        [StringValue("Active Read")]
        ACTIVEREAD = 0x0002,

        /// <summary>
        /// Processing a smart card data write
        /// </summary>
        [StringValue("Active Write")]
        ACTIVEWRITE = 0x0004,

        /// <summary>
        /// Smart Card is inactive
        /// </summary>
        [StringValue("Inactive")]
        INACTIVE = 0x0008,

        /// <summary>
        /// Smart Card is not supported/invalid
        /// </summary>
        [StringValue("Invalid")]
        INVALID = 0x0010,

        /// <summary>
        /// An error occurred reading the Smart Card- hardware or software level
        /// </summary>
        [StringValue("Error")]
        ERROR = 0x0020,
    }

    /// <summary>
    /// Delegate to receive callbacks informing the application of current read/write operation being processed by the Smart Card
    /// </summary>
    /// <param name="crdRdrState">State of the card reader</param>
    /// <param name="infoString">Additional information</param>
    public delegate void OnCardReadWriteStatusChangedDelegate(SmartCardReadWriteState crdRdrState, string infoString);

    /// <summary>
    /// Delegate to receive callbacks informing the application of current read/write information available for the Smart Card
    /// </summary>
    /// <param name="crdRdrState">State of the card reader</param>
    /// <param name="infoString">Additional information</param>
    public delegate void OnCardReadWriteStatusInfoDelegate(SmartCardReadWriteState crdRdrState, string infoString);

    /// <summary>
    /// Interface declaration for a single SmartCardReader
    /// </summary>
    interface ISCardReader
    {
        /// <summary>
        /// Name of the SmartCardReader
        /// </summary>
        string CardReaderName { get; }

        /// <summary>
        /// Type of SmartCardReader
        /// </summary>
        SCardReaderType CardReaderType { get; }

        /// <summary>
        /// Type of SmartCardReader name as string
        /// </summary>
        string CardReaderTypeName { get; }

        /// <summary>
        /// InstanceId for the SmartCardReader (USB Only)
        /// </summary>
        string DeviceInstanceId { get; }

        /// <summary>
        /// Read only hardware properties of the attached device
        /// </summary>
        Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, Object> HardwareProperties { get; }

        /// <summary>
        /// Callback event when SmartCard has been detected by the SmartCardReader
        /// Read/Write allowed- see SmartCardReader::OnGetStatusChangeCardDetected method for implementation details
        /// </summary>
        event OnCardDectectedDelegate OnCardDetected;

        /// <summary>
        /// Callback event when SmartCard has been removed from the SmartCardReader
        /// </summary>
        event OnCardRemovedDelegate OnCardRemoved;

        /// <summary>
        /// Method which informs the SmartCardReader to start any monitoring operations against it
        /// </summary>
        int StartSmartCardMonitor();

        /// <summary>
        /// Method which informs the SmartCardReader to stop any monitoring operations against it
        /// </summary>
        int StopSmartCardMonitor();

        /// <summary>
        /// Method which will block/wait until the SmartCardReader is stopped
        /// </summary>
        int WaitForStop();

        /// <summary>
        /// Callback event to create information read in from a SmartCard
        /// </summary>
        OnCreateSmartCardDelegate OnCreateSmartCard { get; set; }
    }

    /// <summary>
    /// Enumerations which represent the validity state of the Smart Card
    /// </summary>
    public enum SmartCardContentValidity
    {
        /// <summary>
        /// Smart Card does not support checking content validity
        /// </summary>
        [StringValue("This feature is not supported by the Smart Card")]
        UNSUPPORTED = -2,

        /// <summary>
        /// An error occurred determining the content validity of the Smart Card
        /// </summary>
        [StringValue("Error occurred attempting to obtain the validity of the Smart Card content")]
        ERROR = -1,

        /// <summary>
        /// The content on the smart has been determined to be invalid
        /// </summary>
        [StringValue("The content of the Smart Card is not valid")]
        INVALID = 0,

        /// <summary>
        /// The content on the smart has been determined to be valid
        /// </summary>
        [StringValue("The content of the Smart Card is valid")]
        VALID = 1,
    };

    /// <summary>
    /// Enumeration which identifies the user type for PIN operations
    /// </summary>
    public enum SmartCardUserType
    {
        /// <summary>
        /// Unknown user type. Required to use an 'unknown' user type in order to obtain a PIN retry count.
        /// </summary>
        UNKNOWN = 0,

        /// <summary>
        /// The following outlines the PIN user types:
        ///
        /// standard user - Default user for PIN operations;                          Uses pin# 1
        /// admin user    - Required for adminstrative operations and Card key setup; May also use unblock PIN if PIN operation fails
        ///
        /// </summary>
        USER = 1,

        /// <summary>
        /// Enumeration which identifies the admin user type for PIN operations
        /// </summary>
        ADMIN = 2,
    };
}
