/*
 * Wraps a static smart card registry, held by SmartCardConfigXMLUtils, behind one lock and a
 * uniform error model. Initialisation loads the registry and hands it two callbacks: one loads
 * each listed processor plugin into its entry's Tag, and the other later unloads it.
 * Uninitialisation reverses this, and the _initialized flag enforces that order. The query and
 * update methods read or change each card's preferred interface provider and active applet
 * definition. Definitions are chosen by ATR mode for PIV, or by the PKCS#11 default for PKCS11 and
 * Win10NGC. Almost every method catches its own exceptions, logs them through NLog and returns a
 * CommonReturnCode instead of throwing.
 */
using HSPKCS11Utils;
using HSPKCS11Wrapper;
using HSSmartCardRegistryXML;
using HSUtils;
using NLog;
using SmartCardAccessProviders;
using SmartCardAppletAssociations;
using SmartCardInfo;
using System;
using System.Collections.Generic;

namespace SelleMex
{
    /// <summary>
    /// All members are static, so the whole process shares one registry, one initialisation flag
    /// and one lock.
    /// </summary>
    public class SmartCardConfig
    {
        #region MEMBERS

        /// <summary>
        /// Within this class it is written only while _guard is held. It is set only after a
        /// NoError load and cleared only after a NoError unload, so a failed initialisation leaves
        /// it false and can be retried.
        /// </summary>
        public static bool _initialized = false;
        /// <summary>
        /// Serialises the initialise, query and update methods. Monitor locks are re-entrant on one
        /// thread, so a locked method here can call another locked one, as the card-series provider
        /// update does, without deadlocking.
        /// </summary>
        protected static object _guard = new object();

        #endregion // MEMBERS

        #region EVENTS

        /// <summary>
        /// A public static delegate field rather than an event, so any code can invoke it or
        /// replace the whole handler list. Handlers receive a null sender and an empty
        /// OnUpdateActiveCardsArgs after applet selections change.
        /// </summary>
        public static EventHandler<OnUpdateActiveCardsArgs> OnUpdateActiveSmartCards;
        #endregion // EVENTS

        /// <summary>
        /// Loads the registry from the given path with the InitializeSmartCardAPI option and all
        /// interface provider types, passing the plugin load and unload callbacks. A repeat call
        /// while initialised returns SmartCardError and leaves the loaded registry untouched. Any
        /// other failure is logged and returned as its code.
        /// </summary>
        public static CommonReturnCode InitialiseSmartCardEnvironment(string xmlFilePath)
        {
            CommonReturnCode rc = CommonReturnCode.NoError;

            lock (_guard)
            {
                try
                {


                    // Checked inside the lock so two threads cannot both pass this test and load
                    // the registry twice.
                    if (_initialized == true)
                    {
                        throw new CommonException("Smart Card Environment already initalized", CommonReturnCode.SmartCardError);
                    }

                    rc = SmartCardConfigXMLUtils.initializeSmartCardRegistry(xmlFilePath, SmartCardConfigOptions.InitializeSmartCardAPI,
                        SCardInterfaceProviderType.AllSCardInterfacesProviderType,
                        OnCreateSmartCardDLLCacheEntries, OnFreeCachedSmartCardDLLEntries);

                    if (rc != CommonReturnCode.NoError)
                    {
                        throw new CommonException("InitializeSmartCardRegistry failed", rc);
                    }

                    // Reached only when the registry call returned NoError; any throw above skips
                    // it, so the flag is never set for a failed load.
                    _initialized = true;
                }
                catch (Exception ex)
                {
                    string errorMsg = null;

                    // Compares the exact runtime type. An exception of a class derived from
                    // CommonException therefore takes the else branch and is reported as
                    // UnexpectedException, losing its own code.
                    if (ex.GetType() == typeof(CommonException))
                    {
                        rc = (ex as CommonException).returnCode;
                        errorMsg = "Common Exception Occurred - " + ex.Message;
                    }
                    else
                    {
                        rc = CommonReturnCode.UnexpectedException;
                        errorMsg = "Exception Occurred - " + ex.Message + ".";
                    }

                    // Log error to the log file!
                    var logger = LogManager.GetCurrentClassLogger();
                    // The null-conditional call drops the message if no logger is returned; rc has
                    // already been set either way.
                    logger?.Error(errorMsg);

                }

                // Returning inside the lock is fine: the lock statement releases _guard on every
                // exit path, including this return.
                return rc;
            }
        }

        /// <summary>
        /// Same sequence as the single-argument overload, except that the caller chooses the
        /// SmartCardConfigOptions passed to the registry loader instead of the fixed
        /// InitializeSmartCardAPI option. The first argument is forwarded unchanged.
        /// </summary>
        public static CommonReturnCode InitialiseSmartCardEnvironment(string xmlFilePathOrString, SmartCardConfigOptions scOptions)
        {
            CommonReturnCode rc = CommonReturnCode.NoError;

            lock (_guard)
            {
                try
                {

                    if (_initialized == true)
                    {
                        throw new CommonException("Smart Card Environment already initalized", CommonReturnCode.SmartCardError);
                    }

                    rc = SmartCardConfigXMLUtils.initializeSmartCardRegistry(xmlFilePathOrString, scOptions,
                        SCardInterfaceProviderType.AllSCardInterfacesProviderType,
                        OnCreateSmartCardDLLCacheEntries, OnFreeCachedSmartCardDLLEntries);

                    if (rc != CommonReturnCode.NoError)
                    {
                        throw new CommonException("initializeSmartCardRegistry failed", rc);
                    }

                    _initialized = true;
                }
                catch (Exception ex)
                {
                    string errorMsg = null;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        rc = (ex as CommonException).returnCode;
                        errorMsg = "Common Exception Occurred - " + ex.Message;
                    }
                    else
                    {
                        rc = CommonReturnCode.UnexpectedException;
                        errorMsg = "Exception Occurred - " + ex.Message + ".";
                    }

                    // Log error to the log file!
                    var logger = LogManager.GetCurrentClassLogger();
                    logger?.Error(errorMsg);

                }

                return rc;
            }
        }

        /// <summary>
        /// Unloads the registry through SmartCardConfigXMLUtils, which was given the unload
        /// callback at initialisation. Calling it when not initialised returns
        /// SmartCardEnvironmentAlreadyUninitialized rather than NoError, so callers that tolerate a
        /// double shutdown have to accept that code.
        /// </summary>
        public static CommonReturnCode UninitializeSmartCardEnvironment()
        {
            CommonReturnCode rc = CommonReturnCode.NoError;

            lock (_guard)
            {
                try
                {

                    if (_initialized == false)
                    {
                        throw new CommonException("Smart Card Environment already uninitalized", CommonReturnCode.SmartCardEnvironmentAlreadyUninitialized);
                    }

                    rc = SmartCardConfigXMLUtils.uninitializeSmartCardRegistry();

                    if (rc != CommonReturnCode.NoError)
                    {
                        throw new CommonException("uninitializeSmartCardRegistry failed", rc);
                    }

                    // Cleared only after a NoError unload. If unloading fails the flag stays true,
                    // so a later call attempts the unload again instead of reporting it as already
                    // done.
                    _initialized = false;
                }
                catch (Exception ex)
                {
                    string errorMsg = null;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        rc = (ex as CommonException).returnCode;
                        errorMsg = "Common Exception Occurred - " + ex.Message;
                    }
                    else
                    {
                        rc = CommonReturnCode.UnexpectedException;
                        errorMsg = "Exception Occurred - " + ex.Message + ".";
                    }

                    // Log error to the log file!
                    var logger = LogManager.GetCurrentClassLogger();
                    logger?.Error(errorMsg);
                }

                return rc;
            }
        }

        /// <summary>
        /// Exposes the live registry object without taking _guard or checking _initialized, so
        /// changes made through it are not serialised with the locked methods in this class.
        /// </summary>
        public static SmartCardRegistry SmartCardRegistry
        {
            get { return HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry; }
        }

        /// <summary>
        /// Does nothing when no handler is attached. It takes no lock, so handlers run on the
        /// caller's thread, with _guard held or not according to the caller.
        /// </summary>
        public static void RaiseUpdateActiveSmartCards()
        {
            if (OnUpdateActiveSmartCards != null)
            {
                var args = new OnUpdateActiveCardsArgs();
                OnUpdateActiveSmartCards(null, args);
            }
        }

        /// <summary>
        /// Pass-through to the registry lookup. Unlike the methods around it, it takes no lock and
        /// has no try, so exceptions from the registry reach the caller instead of becoming a
        /// return code.
        /// </summary>
        public static CommonReturnCode GetPrefferedSmartCardProcessorByCardSeries(uint series, out SCardInterfaceProviderType outProvider)
        {
            return HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry.GetSmartCardPreferredInterfaceProviderByCardSeries(series, out outProvider);
        }

        /// <summary>
        /// Returns, for a unique ID, a list of string keys each paired with provider types.
        /// caseInsensitive and partialMatch are forwarded to the registry unchanged.
        /// </summary>
        public static CommonReturnCode GetSmartCardInterfaceProvidersByUniqueID(string uniqueID, bool caseInsensitive, out List<KeyValuePair<string, List<SCardInterfaceProviderType>>> outProviderTypes, bool partialMatch = false)
        {
            CommonReturnCode rc = CommonReturnCode.NoError;


            lock (_guard)
            {

                // Kept local so the out parameter is assigned in one place, the finally block, on
                // every path.
                List<KeyValuePair<string, List<SCardInterfaceProviderType>>> outProviders = null;

                try
                {


                    // Rejects null, empty and blank IDs such as "   " with InvalidArgument before
                    // the registry is consulted.
                    if (string.IsNullOrWhiteSpace(uniqueID) == true)
                    {
                        throw new CommonException("Unique ID string is invalid", CommonReturnCode.InvalidArgument);
                    }

                    rc = HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry.GetSmartCardInterfaceProvidersByUniqueID(uniqueID,
                        caseInsensitive, out outProviders, partialMatch);

                    if (rc != CommonReturnCode.NoError)
                    {
                        throw new CommonException("GetSmartCardInterfaceProvidersByUniqueID failed", CommonReturnCode.InvalidArgument);
                    }
                }
                catch (Exception ex)
                {
                    string errorMsg = null;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        rc = (ex as CommonException).returnCode;
                        errorMsg = "Common Exception Occurred - " + ex.Message;
                    }
                    else
                    {
                        rc = CommonReturnCode.UnexpectedException;
                        errorMsg = "Exception Occurred - " + ex.Message + ".";
                    }

                    // Log error to the log file!
                    var logger = LogManager.GetCurrentClassLogger();
                    logger?.Error(errorMsg);
                }

                finally
                {
                    // Runs on success and failure alike, meeting the language rule that an out
                    // parameter is assigned before return. When validation throws before the
                    // registry call, the caller receives null.
                    outProviderTypes = outProviders;
                }


                return rc;
            }

        }

		/// <summary>
		/// Returns the provider types the registry matches to a card series. Series below the
		/// numeric value of UnknownSmartCardSeries.IDPrime are rejected as InvalidArgument before
		/// the registry is consulted.
		/// </summary>
		public static CommonReturnCode GetMatchingSmartCardInterfaceProviderByCardSeries(uint cardSeries, out List<SCardInterfaceProviderType> outProviderTypes)
		{
            CommonReturnCode rc = CommonReturnCode.NoError;

            lock (_guard)
            {
                List<SCardInterfaceProviderType> outProviders = null;

                try
                {

                    // The enum member acts as the lowest accepted series. The same bound is
                    // applied by each series-taking update method below.
                    if (cardSeries < ((uint)UnknownSmartCardSeries.IDPrime))
                    {
                        throw new CommonException("Card Series invalid", CommonReturnCode.InvalidArgument);
                    }

                    rc = HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry.GetMatchingSmartCardInterfaceProvidersBySmartCardSeries(cardSeries,
                                                                                                    out outProviders);

                    if (rc != CommonReturnCode.NoError)
                    {
                        throw new CommonException("GetMatchingSmartCardProcessorsBySmartCardSeries failed", rc);
                    }
                }
                catch (Exception ex)
                {
                    string errorMsg = null;
                    // Cleared on any failure, so the finally hands the caller null instead of a
                    // list the registry may have filled before its error was detected.
                    outProviders = null;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        rc = (ex as CommonException).returnCode;
                        errorMsg = "Common Exception Occurred - " + ex.Message;
                    }
                    else
                    {
                        rc = CommonReturnCode.UnexpectedException;
                        errorMsg = "Exception Occurred - " + ex.Message + ".";
                    }

                    // Log error to the log file!
                    var logger = LogManager.GetCurrentClassLogger();
                    logger?.Error(errorMsg);
                }

                finally
                {
                    outProviderTypes = outProviders;
                }


                return rc;
            }
        }

        /// <summary>
        /// Walks every registry entry. For each entry whose preferred provider is PIV, it makes
        /// active the first available definition that has the requested ATR mode and a non-null
        /// applet list. Unlike the per-series variant it accepts UnknownATRMode. It raises
        /// OnUpdateActiveSmartCards after the walk, while _guard is still held.
        /// </summary>
        public static CommonReturnCode UpdateAllSCardInfoObjectsWithNewATRMode(SmartCardPlatformConfig.ATRMode inATRMode)
		{
            CommonReturnCode rc = CommonReturnCode.NoError;

            lock (_guard)
            {

                try
                {
                        SCardInfo scInfo;

                        // Indexes the live registry list and rereads Count on every iteration.
                        for (int i = 0; i < HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry.SCardInfoReg.Count; i++)
                        {
                            scInfo = HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry.SCardInfoReg[i];

                            // An entry with exactly one definition keeps it whatever the mode. An
                            // entry with none still enters, but the foreach over its empty list
                            // selects nothing.
                            if (scInfo.CardFeatures.AvailableAppletDefinitions.Count != 1)
                            {
                                var currActiveApplet = scInfo.CardFeatures.ActiveAppletDefinition as AssociatedSmartCardApplets;
                                // Skips entries already in the wanted state. For example, a
                                // PIV-preferred entry whose active definition already has the
                                // requested mode is left alone; any other state goes on to the
                                // search.
                                if (currActiveApplet == null || currActiveApplet.ATRMode != inATRMode ||
                                                        scInfo.PreferredProviderType != SCardInterfaceProviderType.PIVProvider)
                                {
                                    foreach (ISupportedApplets aplt in scInfo.CardFeatures.AvailableAppletDefinitions)
                                    {
                                        var associatedApplets = aplt as AssociatedSmartCardApplets;
                                        if (associatedApplets != null && associatedApplets.Applets != null)
                                        {
                                            // The provider test does not depend on the loop
                                            // variable, so for a non-PIV entry no definition ever
                                            // matches and its active definition stays as it was.
                                            // The break keeps the first match in list order.
                                            if (associatedApplets.ATRMode == inATRMode && scInfo.PreferredProviderType == SCardInterfaceProviderType.PIVProvider)
                                            {
                                                scInfo.CardFeatures.ActiveAppletDefinition = associatedApplets;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }


                        }

                        // Fires only when the whole walk finished without throwing. An exception
                        // part way through leaves earlier entries changed, later ones untouched
                        // and no event raised.
                        OnUpdateActiveSmartCards?.Invoke(null, new OnUpdateActiveCardsArgs());
                    
                }
                catch (Exception ex)
                {
                    string errorMsg = null;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        rc = (ex as CommonException).returnCode;
                        errorMsg = "Common Exception Occurred - " + ex.Message;
                    }
                    else
                    {
                        rc = CommonReturnCode.UnexpectedException;
                        errorMsg = "Exception Occurred - " + ex.Message + ".";
                    }

                    // Log error to the log file!
                    var logger = LogManager.GetCurrentClassLogger();
                    logger?.Error(errorMsg);
                }

                return rc;
            }
        }

        /// <summary>
        /// Applies the same selection rule to one caller-supplied SCardInfo, which need not come
        /// from the registry. Listeners are not notified here; RaiseUpdateActiveSmartCards can do
        /// that.
        /// </summary>
        public static CommonReturnCode UpdateSCardInfoObjectWithNewATRMode(SCardInfo scinfo, SmartCardPlatformConfig.ATRMode inATRMode)
		{
            CommonReturnCode rc = CommonReturnCode.NoError;

            lock (_guard)
            {
                try
                {

                    if (scinfo == null)
                    {
                        throw new CommonException("Smart Card Info argument is invalid", CommonReturnCode.InvalidArgument);
                    }

                    // These early returns leave through the lock, releasing _guard, and report
                    // NoError. A count of zero does not return here; it falls through to the
                    // search, which then finds nothing.
                    if (scinfo.CardFeatures.AvailableAppletDefinitions.Count == 1)
                    {
                        return rc;
                    }

                    var currActiveApplet = scinfo.CardFeatures.ActiveAppletDefinition as AssociatedSmartCardApplets;
                    // Already on a PIV-preferred definition with the requested mode, so there is
                    // nothing to change.
                    if (currActiveApplet != null && (currActiveApplet.ATRMode == inATRMode) &&
                                                scinfo.PreferredProviderType == SCardInterfaceProviderType.PIVProvider)
                    {
                        return rc;
                    }

                    foreach (ISupportedApplets aplt in scinfo.CardFeatures.AvailableAppletDefinitions)
                    {
                        var associatedApplets = aplt as AssociatedSmartCardApplets;
                        if (associatedApplets != null && associatedApplets.Applets != null)
                        {
                            // If no definition matches, the current active definition is kept
                            // rather than cleared.
                            if (associatedApplets.ATRMode == inATRMode && scinfo.PreferredProviderType == SCardInterfaceProviderType.PIVProvider)
                            {
                                scinfo.CardFeatures.ActiveAppletDefinition = associatedApplets;
                                break;
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    string errorMsg = null;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        rc = (ex as CommonException).returnCode;
                        errorMsg = "Common Exception Occurred - " + ex.Message;
                    }
                    else
                    {
                        rc = CommonReturnCode.UnexpectedException;
                        errorMsg = "Exception Occurred - " + ex.Message + ".";
                    }

                    // Log error to the log file!
                    var logger = LogManager.GetCurrentClassLogger();
                    logger?.Error(errorMsg);
                }

                return rc;
            }

        }

        /// <summary>
        /// Per-series version of the ATR-mode walk. It validates the series and rejects
        /// UnknownATRMode, then applies the same rule to every registry entry with that series, and
        /// several entries may share one. No event is raised here;
        /// UpdateSmartCardPreferredInterfaceProviderByCardSeries raises it after calling this.
        /// </summary>
        public static CommonReturnCode UpdateSCardInfoByCardSeriesWithNewATRMode(uint cardSeries, SmartCardPlatformConfig.ATRMode inATRMode)
		{
            CommonReturnCode rc = CommonReturnCode.NoError;

            lock (_guard)
            {

                try
                {
                    if (cardSeries < ((uint)UnknownSmartCardSeries.IDPrime))
                    {
                        throw new CommonException("Card Series is invalid", CommonReturnCode.InvalidArgument);
                    }

                    // Checked before the walk, so an invalid mode changes no entry.
                    if (inATRMode == SmartCardPlatformConfig.ATRMode.UnknownATRMode)
                    {
                        throw new CommonException("Supplied ATR Mode is invalid", CommonReturnCode.InvalidArgument);
                    }

                    SCardInfo si;

                    for (int i = 0; i < HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry.SCardInfoReg.Count; i++)
                    {
                        si = HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry.SCardInfoReg[i];

                        // Entries of other series are skipped. If no entry has this series, the
                        // method still returns NoError.
                        if (si.CardSeries == cardSeries)
                        {
                            if (si.CardFeatures.AvailableAppletDefinitions.Count != 1)
                            {
                                var currActiveApplet = si.CardFeatures.ActiveAppletDefinition as AssociatedSmartCardApplets;
                                if (currActiveApplet == null || currActiveApplet.ATRMode != inATRMode ||
                                                        si.PreferredProviderType != SCardInterfaceProviderType.PIVProvider)
                                {
                                    foreach (ISupportedApplets aplt in si.CardFeatures.AvailableAppletDefinitions)
                                    {
                                        var associatedApplets = aplt as AssociatedSmartCardApplets;
                                        if (associatedApplets != null && associatedApplets.Applets != null)
                                        {
                                            if (associatedApplets.ATRMode == inATRMode && si.PreferredProviderType == SCardInterfaceProviderType.PIVProvider)
                                            {
                                                si.CardFeatures.ActiveAppletDefinition = associatedApplets;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    string errorMsg = null;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        rc = (ex as CommonException).returnCode;
                        errorMsg = "Common Exception Occurred - " + ex.Message;
                    }
                    else
                    {
                        rc = CommonReturnCode.UnexpectedException;
                        errorMsg = "Exception Occurred - " + ex.Message + ".";
                    }

                    // Log error to the log file!
                    var logger = LogManager.GetCurrentClassLogger();
                    logger?.Error(errorMsg);
                }

                return rc;
            }

        }

        /// <summary>
        /// Sets the preferred provider type on registry entries matching a unique ID, forwarding
        /// the case and partial matching flags to the registry. Unlike the card-series variant, it
        /// neither reselects active applet definitions nor raises an event.
        /// </summary>
        public static CommonReturnCode UpdateSmartCardInterfaceProviderByUniqueID(string uniqueID, bool caseInsensitive, SCardInterfaceProviderType type, bool partialMatch = false)
        {
            CommonReturnCode rc = CommonReturnCode.NoError;

            lock (_guard)
            {
                try
                {

                    if (string.IsNullOrWhiteSpace(uniqueID) == true)
                    {
                        throw new CommonException("Unique ID string is invalid", CommonReturnCode.InvalidArgument);
                    }

                    // UnknownInterfaceProviderType is refused here, so this method never passes it
                    // to the registry.
                    if (type == SCardInterfaceProviderType.UnknownInterfaceProviderType)
                    {
                        throw new CommonException("Interface provider type can not be of type unknown", CommonReturnCode.InvalidArgument);
                    }

                    rc = HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry.SetSmartCardPreferredInterfaceProviderByUniqueID(uniqueID, caseInsensitive,
                                                                                                        type, partialMatch);

                    if (rc != CommonReturnCode.NoError)
                    {
                        throw new CommonException("UpdateDefaultSmartCardProcessorByUniqueID failed", rc);
                    }
                }
                catch (Exception ex)
                {
                    string errorMsg = null;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        rc = (ex as CommonException).returnCode;
                        errorMsg = "Common Exception Occurred - " + ex.Message;
                    }
                    else
                    {
                        rc = CommonReturnCode.UnexpectedException;
                        errorMsg = "Exception Occurred - " + ex.Message + ".";
                    }

                    // Log error to the log file!
                    var logger = LogManager.GetCurrentClassLogger();
                    logger?.Error(errorMsg);
                }

                return rc;
            }
        }

		/// <summary>
		/// The try encloses the lock here, the reverse of the other methods. The event is therefore
		/// raised after _guard is released, and is skipped only when a step throws.
		/// </summary>
		public static CommonReturnCode UpdateSmartCardPreferredInterfaceProviderByCardSeries(uint cardSeries, SCardInterfaceProviderType type)
		{
            CommonReturnCode rc = CommonReturnCode.NoError;

            try
            {

                // The nested calls below lock _guard again on the same thread, which Monitor
                // allows.
                lock (_guard)
                {
                    if (cardSeries < ((uint)UnknownSmartCardSeries.IDPrime))
                    {
                        throw new CommonException("Card Series is invalid", CommonReturnCode.InvalidArgument);
                    }

                    if (type == SCardInterfaceProviderType.UnknownInterfaceProviderType)
                    {
                        throw new CommonException("Interface provider type can not be of type unknown", CommonReturnCode.InvalidArgument);
                    }

                    // Runs before the reselection, because its ATR-mode step only changes entries
                    // whose PreferredProviderType is already PIVProvider.
                    rc = HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry.SetSmartCardPreferredInterfaceProviderByCardSeries(cardSeries, type);
                    
                    if (rc != CommonReturnCode.NoError)
                    {
                        throw new CommonException("UpdateDefaultSmartCardProcessorBySmartCardSeries failed", rc);
                    }

                    // PIV entries take the definition for the registry's current ActiveATRMode.
                    // PKCS11 and Win10NGC entries take the PKCS#11 default definition. Any other
                    // provider type leaves active definitions as they are.
                    if (type == SCardInterfaceProviderType.PIVProvider)
                    {
                        rc = SmartCardConfig.UpdateSCardInfoByCardSeriesWithNewATRMode(cardSeries, SmartCardConfigXMLUtils.ActiveATRMode);
                        if (rc != CommonReturnCode.NoError)
						{
                            throw new CommonException("UpdateSCardInfoByCardSeriesWithNewATRMode failed", rc);
                        }
                    }
                    else if (type == SCardInterfaceProviderType.PKCS11Provider || type == SCardInterfaceProviderType.Win10NGCProvider)
					{
                        // A non-NoError code from this call is not thrown, so it becomes the
                        // method's result and the event below is still raised.
                        rc = UpdateSmartCardPKCS11ActiveAppletByCardSeries(cardSeries);
                    }
                }

                OnUpdateActiveSmartCards?.Invoke(null, new OnUpdateActiveCardsArgs());

            }
            catch (Exception ex)
            {
                string errorMsg = null;

                if (ex.GetType() == typeof(CommonException))
                {
                    rc = (ex as CommonException).returnCode;
                    errorMsg = "Common Exception Occurred - " + ex.Message;
                }
                else
                {
                    rc = CommonReturnCode.UnexpectedException;
                    errorMsg = "Exception Occurred - " + ex.Message + ".";
                }

                // Log error to the log file!
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error(errorMsg);
            }


            return rc;

        }

        /// <summary>
        /// Points one caller-supplied SCardInfo at the definition named by its list's
        /// PKCS11DefaultAppletDefinition. Only entries with more than one definition are changed;
        /// with zero or one the method returns NoError and leaves the entry untouched. No event is
        /// raised.
        /// </summary>
        public static CommonReturnCode UpdateSCardInfoObjectPKCS11ActiveApplet(SCardInfo scInfo)
        {
            CommonReturnCode rc = CommonReturnCode.NoError;

            lock (_guard)
            {

                try
                {

                    if (scInfo == null)
                    {
                        throw new CommonException("Smart Card Information argument is invalid", CommonReturnCode.InvalidArgument);
                    }

                    if (scInfo.CardFeatures.AvailableAppletDefinitions.Count > 1)
                    {

                        scInfo.CardFeatures.ActiveAppletDefinition = scInfo.CardFeatures.AvailableAppletDefinitions.Find(
                            tmpAplt =>
                            {
                                // Assumes every item is an AssociatedSmartCardApplets. An item that
                                // is not would raise NullReferenceException, which is reported as
                                // UnexpectedException.
                                var registryAppletDefinitions = scInfo.CardFeatures.AvailableAppletDefinitions;
                                var tmpAssociatedApplets = tmpAplt as AssociatedSmartCardApplets;
                                // A definition matches when its UniqueID equals the default
                                // identifier held by the same definitions list.
                                if (registryAppletDefinitions.PKCS11DefaultAppletDefinition == tmpAssociatedApplets.UniqueID)
                                {
                                    return true;
                                }
                                return false;
                            }
                        );

                    }
                }
                catch (Exception ex)
                {
                    string errorMsg = null;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        rc = (ex as CommonException).returnCode;
                        errorMsg = "Common Exception Occurred - " + ex.Message;
                    }
                    else
                    {
                        rc = CommonReturnCode.UnexpectedException;
                        errorMsg = "Exception Occurred - " + ex.Message + ".";
                    }

                    // Log error to the log file!
                    var logger = LogManager.GetCurrentClassLogger();
                    logger?.Error(errorMsg);
                }

                return rc;
            }

        }

        /// <summary>
        /// For each registry entry of the series without exactly one definition, selects the PKCS#11
        /// default definition. Entries already on it are skipped. When no definition matches, the
        /// active definition becomes null.
        /// </summary>
        public static CommonReturnCode UpdateSmartCardPKCS11ActiveAppletByCardSeries(uint cardSeries)
		{
            CommonReturnCode rc = CommonReturnCode.NoError;

            lock (_guard)
            {
                try
                {
                    if (cardSeries < ((uint)UnknownSmartCardSeries.IDPrime))
                    {
                        throw new CommonException("Card Series is invalid", CommonReturnCode.InvalidArgument);
                    }

                    SCardInfo si;

                    for (int i = 0; i < HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry.SCardInfoReg.Count; i++)
                    {
                        si = HSSmartCardRegistryXML.SmartCardConfigXMLUtils.smartCardRegistry.SCardInfoReg[i];

                        if (si.CardSeries == cardSeries)
                        {
                            // Unlike UpdateSCardInfoObjectPKCS11ActiveApplet, which needs more
                            // than one definition, this test also admits entries with zero
                            // definitions.
                            if (si.CardFeatures.AvailableAppletDefinitions.Count != 1)
                            {
                                var currActiveApplet = si.CardFeatures.ActiveAppletDefinition as AssociatedSmartCardApplets;
                                var appletDefinitions = si.CardFeatures.AvailableAppletDefinitions;

                                // Example: if the default identifier is X and the active
                                // definition's UniqueID is already X, the entry is skipped. If it
                                // is Y, or the active definition is not an
                                // AssociatedSmartCardApplets, Find runs.
                                if (currActiveApplet == null || currActiveApplet.UniqueID != appletDefinitions.PKCS11DefaultAppletDefinition)
                                {
                                    si.CardFeatures.ActiveAppletDefinition = si.CardFeatures.AvailableAppletDefinitions.Find(
                                        itAplt =>
                                        {
                                            var associatedApplets = itAplt as AssociatedSmartCardApplets;
                                            // Definitions of another type or with no applet list
                                            // are never chosen, so this lambda cannot raise the
                                            // NullReferenceException possible in the single-object
                                            // variant.
                                            if (associatedApplets == null || associatedApplets.Applets == null)
                                            {
                                                return false;
                                            }

                                            if (associatedApplets.UniqueID == appletDefinitions.PKCS11DefaultAppletDefinition)
                                            {
                                                return true;
                                            }
                                            return false;
                                        }
                                    );
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    string errorMsg = null;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        rc = (ex as CommonException).returnCode;
                        errorMsg = "Common Exception Occurred - " + ex.Message;
                    }
                    else
                    {
                        rc = CommonReturnCode.UnexpectedException;
                        errorMsg = "Exception Occurred - " + ex.Message + ".";
                    }

                    // Log error to the log file!
                    var logger = LogManager.GetCurrentClassLogger();
                    logger?.Error(errorMsg);
                }

                return rc;
            }

        }

        #region CALLBACK FUNCTIONS

        /// <summary>
        /// Registry callback that loads each DLL entry's processor plugin and stores the plugin
        /// object in that entry's Tag, where OnFreeCachedSmartCardDLLEntries reads it for
        /// unloading. It takes no lock itself.
        /// </summary>
        protected static CommonReturnCode OnCreateSmartCardDLLCacheEntries(SmartCardRegistry scReg)
        {
            CommonReturnCode rc = CommonReturnCode.NoError;

            try
            {
                // A null registry or DLL list is reported as InvalidArgument and nothing is
                // loaded.
                if (scReg == null)
                {
                    throw new CommonException("Smart Card Registry object is invalid", CommonReturnCode.InvalidArgument);
                }

                if (scReg.SCardDLLEntryReg == null)
                {
                    throw new CommonException("Smart Card Registry does not contain a valid DLL Registry", CommonReturnCode.InvalidArgument);
                }

                for (int i = 0; i < scReg.SCardDLLEntryReg.Count; i++)
                {
                    SmartCardDLLContainerEntry cachedEntry = scReg.SCardDLLEntryReg[i];

                    // Each container's SmartCardDLLEntries is read outside the per-DLL try, so a
                    // failure here ends the whole pass and is returned as an error.
                    for (int j = 0; j < cachedEntry.SmartCardDLLEntries.Count; j++)
                    {
                        SmartCardDLLEntry cachedDLLEntry = cachedEntry.SmartCardDLLEntries[j];

                        // Each plugin gets its own try, so one bad DLL is logged and skipped while
                        // the rest still load.
                        try
                        {
                            HSSmartCardProcessor.ISCardProcessorPlugin processorPlugin_obj = null;

                            rc = HSSmartCardProcessor.HSSCardProcessorPluginUtilities.LoadProcessorPlugin(cachedDLLEntry.DLLPath, cachedDLLEntry.UniqueID, cachedDLLEntry.ClassName,
                                                                                                    cachedDLLEntry.Settings, out processorPlugin_obj);

                            if (rc != CommonReturnCode.NoError)
                            {
                                throw new CommonException("Failed to load Smart Card '" + cachedDLLEntry.ProviderType + "' Processor Plugin '" + cachedDLLEntry.DLLPath + "' "
                                                        + "Unique ID '" + cachedDLLEntry.UniqueID + "' into the Smart Card Registry", rc);
                            }

                            // Cache it
                            cachedDLLEntry.Tag = processorPlugin_obj;

                            // Log Information...
                            var logger = LogManager.GetCurrentClassLogger();
                            logger?.Info("Successfully cached Smart Card '" + cachedDLLEntry.ProviderType + "' " +
                                                    "Processor Plugin '" + cachedDLLEntry.DLLPath + "' " +
                                                    "Unique ID '" + cachedDLLEntry.UniqueID + "' into the Smart Card Registry.");
                        }
                        catch (Exception internEx)
                        {
                            var logger = LogManager.GetCurrentClassLogger();
                            logger?.Warn(internEx.Message);

                            // Because rc is reset, a failed plugin never fails the callback. After
                            // the loops rc is NoError, and only errors caught by the outer handler
                            // are returned.
                            rc = CommonReturnCode.NoError; // Ignore this error!
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                string errorMsg = null;

                if (ex.GetType() == typeof(CommonException))
                {
                    rc = (ex as CommonException).returnCode;
                    errorMsg = "Common Exception Occurred - " + ex.Message;
                }
                else
                {
                    rc = CommonReturnCode.UnexpectedException;
                    errorMsg = "Exception Occurred - " + ex.Message + ".";
                }

                // Log error to the log file!
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error(errorMsg);
            }

            return rc;
        }

        /// <summary>
        /// Registry callback that unloads every plugin that OnCreateSmartCardDLLCacheEntries cached
        /// in an entry's Tag, with the same null checks and per-DLL error handling.
        /// </summary>
        protected static CommonReturnCode OnFreeCachedSmartCardDLLEntries(SmartCardRegistry scReg)
        {
            CommonReturnCode rc = CommonReturnCode.NoError;

            try
            {
                if (scReg == null)
                {
                    throw new CommonException("Smart Card Registry object is invalid", CommonReturnCode.InvalidArgument);
                }

                if (scReg.SCardDLLEntryReg == null)
                {
                    throw new CommonException("Smart Card Registry does not contain a valid DLL Registry", CommonReturnCode.InvalidArgument);
                }

                for (int i = 0; i < scReg.SCardDLLEntryReg.Count; i++)
                {
                    SmartCardDLLContainerEntry cachedEntry = scReg.SCardDLLEntryReg[i];

                    // Prints each container's UniqueName to standard output, separately from the
                    // NLog logging used everywhere else.
                    Console.WriteLine("Unique Name: " + cachedEntry.UniqueName);

                    for (int j = 0; j < cachedEntry.SmartCardDLLEntries.Count; j++)
                    {
                        SmartCardDLLEntry cachedDLLEntry = cachedEntry.SmartCardDLLEntries[j];

                        try
                        {
                            // A Tag holding another type makes this cast throw
                            // InvalidCastException, which is caught below as a warning. A null Tag
                            // casts to null and is passed on as is.
                            HSSmartCardProcessor.ISCardProcessorPlugin processorPlugin_obj = (HSSmartCardProcessor.ISCardProcessorPlugin)cachedDLLEntry.Tag;

                            // Passed by ref, so the unload call may change the local variable; the
                            // entry's Tag is a separate reference and is not reassigned here.
                            rc = HSSmartCardProcessor.HSSCardProcessorPluginUtilities.UnLoadProcessorPlugin(ref processorPlugin_obj);

                            if (rc != CommonReturnCode.NoError)
                            {
                                throw new CommonException("Failed to successfully unload Smart Card '" + cachedDLLEntry.ProviderType + "' " +
                                                                    "Processor Plugin '" + cachedDLLEntry.DLLPath + "' " +
                                                                    "Unique ID '" + cachedDLLEntry.UniqueID + "' into the Smart Card Registry", rc);
                            }
                        }
                        catch (Exception internEx)
                        {
                            var logger = LogManager.GetCurrentClassLogger();
                            logger?.Warn(internEx.Message);
                            // As in the load callback, unload failures are only logged as warnings
                            // and never make the return code an error.
                            rc = CommonReturnCode.NoError; // Ignore this error!
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                string errorMsg = null;

                if (ex.GetType() == typeof(CommonException))
                {
                    rc = (ex as CommonException).returnCode;
                    errorMsg = "Common Exception Occurred - " + ex.Message;
                }
                else
                {
                    rc = CommonReturnCode.UnexpectedException;
                    errorMsg = "Exception Occurred - " + ex.Message + ".";
                }

                // Log error to the log file!
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Error(errorMsg);
            }

            // NoError unless a step outside the per-DLL try throws, such as the null checks on the
            // registry and its DLL list.
            return rc;
        }

#endregion // CALLBACK FUNCTIONS
    }
}
