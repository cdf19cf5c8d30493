/*
 * Lists the attached smart card readers and files each reader not seen before as active or
 * ignored, as a caller-supplied callback decides. The three lists are passed by reference so that
 * one set can be reused across calls. Active and ignored names build up over those calls, while
 * the detected list is rebuilt from each successful listing. Because a reader already filed is
 * skipped, the callback runs at most once per reader name for as long as the same lists are
 * reused.
 */
using System;
using System.Collections.Generic;

using HSUtils;
using HSWinSCard;

namespace HSWinSCardUtils
{
    /// <summary>
    /// Called for each newly seen reader; true files it as active, false as ignored.
    /// </summary>
    public delegate bool OnSmartCardReaderDetectedDelegate(string readerName, Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> hwProperties);

    public static class WinSCardUtils
    {
        /// <summary>
        /// Lists the attached readers into detectedReaderNames and calls onReaderDetected for each one
        /// that is neither active nor ignored yet. The lists are created when null.
        /// </summary>
        public static SCardFunctionReturnCodes GetListOfAttachedSmartCardReaders(IntPtr hContext,
                                                                               bool flag,
                                                                               OnSmartCardReaderDetectedDelegate onReaderDetected,
                                                                               ref List<string> activeReaderNames,
                                                                               ref List<string> detectedReaderNames,
                                                                               ref List<string> ignoredReaderNames)
        {
            // The lists are created before the listing call, so the caller gets non-null lists
            // even when SCardListReaders fails and the method returns early.
            activeReaderNames ??= new List<string>();
            detectedReaderNames ??= new List<string>();
            ignoredReaderNames ??= new List<string>();

            var rc = WinSCard.SCardListReaders(hContext, out var readers);
            if (rc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
            {
                // On failure, the detected list keeps its earlier contents and no reader is filed.
                return rc;
            }

            // The detected list is replaced rather than appended to. Active and ignored names are
            // never removed here, so a reader that is unplugged stays filed.
            detectedReaderNames.Clear();
            detectedReaderNames.AddRange(readers);

            foreach (var name in readers)
            {
                // A name listed twice in one call is filed once, because the first occurrence adds
                // it to one of the two lists.
                if (activeReaderNames.Contains(name) || ignoredReaderNames.Contains(name))
                {
                    continue;
                }
                // Both properties hold just the reader name; no device registry lookup is made
                // here.
                var hwProperties = new Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object>
                {
                    { HSSetupDiGetDeviceRegistryPropertyEnum.SPDRP_DEVICEDESC, name },
                    { HSSetupDiGetDeviceRegistryPropertyEnum.SPDRP_FRIENDLYNAME, name }
                };
                // With a null callback, every new reader is filed as ignored.
                if (onReaderDetected != null && onReaderDetected(name, hwProperties))
                {
                    activeReaderNames.Add(name);
                }
                else
                {
                    ignoredReaderNames.Add(name);
                }
            }
            return rc;
        }
    }
}
