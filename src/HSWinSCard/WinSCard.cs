/*
 * Wraps the pcsc-lite client library for 64-bit Linux behind Windows-style SCard signatures. Each
 * native LONG becomes SCardFunctionReturnCodes, and out handles are cleared on failure.
 * SCardGetStatusChange marshals the managed reader states into a native buffer, waits, copies the
 * results back, and emulates the PnP notification reader by counting readers with
 * SCardListReaders. SCardManageContextValidityAndEstablishment keeps a caller-held context alive
 * across service restarts, and GetSmartCardReaderAttributes uses the reader list to build
 * SCardReaderAttribs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using HSUtils;
using NLog;

namespace HSWinSCard
{
    /// <summary>
    /// PC/SC calls over pcsc-lite (libpcsclite.so.1, 64-bit Linux: DWORD and LONG are 8 bytes).
    /// </summary>
    public static class WinSCard
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const string PcscLib = "libpcsclite.so.1";
        /// <summary>
        /// This is the upper bound of an ATR; the native struct's inline array and every ATR copy
        /// are limited to it.
        /// </summary>
        private const int MaxAtrSize = 33;
        /// <summary>
        /// A special reader name that callers put in a state array to be told when readers are
        /// attached or removed.
        /// </summary>
        private const string PnPNotification = @"\\?PnP?\Notification";

        /// <summary>Native SCARD_READERSTATE of pcsc-lite.</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeReaderState
        {
            public IntPtr szReader;
            public IntPtr pvUserData;
            /// <summary>
            /// nuint gives the 8-byte DWORD that pcsc-lite uses on 64-bit Linux; a uint here would
            /// shift every field that follows.
            /// </summary>
            public nuint dwCurrentState;
            public nuint dwEventState;
            public nuint cbAtr;
            /// <summary>
            /// The array is inlined as MaxAtrSize bytes, and the code always assigns an array of
            /// exactly that length before marshalling.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxAtrSize)]
            public byte[] rgbAtr;
        }

        private static class Native
        {
            [DllImport(PcscLib)] public static extern nint SCardEstablishContext(nuint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out nint phContext);
            [DllImport(PcscLib)] public static extern nint SCardReleaseContext(nint hContext);
            [DllImport(PcscLib)] public static extern nint SCardIsValidContext(nint hContext);
            [DllImport(PcscLib)] public static extern nint SCardConnect(nint hContext, [MarshalAs(UnmanagedType.LPUTF8Str)] string szReader, nuint dwShareMode, nuint dwPreferredProtocols, out nint phCard, out nuint pdwActiveProtocol);
            [DllImport(PcscLib)] public static extern nint SCardReconnect(nint hCard, nuint dwShareMode, nuint dwPreferredProtocols, nuint dwInitialization, out nuint pdwActiveProtocol);
            [DllImport(PcscLib)] public static extern nint SCardDisconnect(nint hCard, nuint dwDisposition);
            [DllImport(PcscLib)] public static extern nint SCardGetStatusChange(nint hContext, nuint dwTimeout, IntPtr rgReaderStates, nuint cReaders);
            [DllImport(PcscLib)] public static extern nint SCardStatus(nint hCard, byte[] szReaderName, ref nuint pcchReaderLen, out nuint pdwState, out nuint pdwProtocol, byte[] pbAtr, ref nuint pcbAtrLen);
            [DllImport(PcscLib)] public static extern nint SCardListReaders(nint hContext, IntPtr mszGroups, byte[] mszReaders, ref nuint pcchReaders);
        }

        private static SCardFunctionReturnCodes ToCode(nint rc)
        {
            // Only the low 32 bits of the native LONG are kept, which is where the 0x8010xxxx
            // codes live.
            return (SCardFunctionReturnCodes)(uint)rc;
        }

        public static SCardFunctionReturnCodes SCardEstablishContext(SCardScope dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext)
        {
            var rc = ToCode(Native.SCardEstablishContext((uint)dwScope, pvReserved1, pvReserved2, out nint ctx));
            // On failure the out context is IntPtr.Zero, which other methods here treat as having
            // no context.
            phContext = rc == SCardFunctionReturnCodes.SCARD_S_SUCCESS ? ctx : IntPtr.Zero;
            return rc;
        }

        public static SCardFunctionReturnCodes SCardReleaseContext(IntPtr hContext)
        {
            return ToCode(Native.SCardReleaseContext(hContext));
        }

        public static SCardFunctionReturnCodes SCardIsValidContext(IntPtr hContext)
        {
            return ToCode(Native.SCardIsValidContext(hContext));
        }

        public static SCardFunctionReturnCodes SCardConnect(IntPtr hContext, string szReader, SCardShareMode dwShareMode, SCardPreferredProtocols dwPreferredProtocols, out IntPtr phCard, out SCardPreferredProtocols pdwActiveProtocol)
        {
            phCard = IntPtr.Zero;
            pdwActiveProtocol = 0;
            // A null reader name is rejected here instead of being marshalled to the native call.
            if (szReader == null)
            {
                return SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER;
            }
            var rc = ToCode(Native.SCardConnect(hContext, szReader, (uint)dwShareMode, (uint)dwPreferredProtocols, out nint card, out nuint proto));
            if (rc == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
            {
                phCard = card;
                pdwActiveProtocol = (SCardPreferredProtocols)(uint)proto;
            }
            return rc;
        }

        public static SCardFunctionReturnCodes SCardReconnect(IntPtr hCard, SCardShareMode dwShareMode, uint dwPreferredProtocols, uint dwInitialization, out IntPtr pdwActiveProtocol)
        {
            var rc = ToCode(Native.SCardReconnect(hCard, (uint)dwShareMode, dwPreferredProtocols, dwInitialization, out nuint proto));
            // The negotiated protocol bits come back as an IntPtr, or zero on failure.
            pdwActiveProtocol = rc == SCardFunctionReturnCodes.SCARD_S_SUCCESS ? (IntPtr)proto : IntPtr.Zero;
            return rc;
        }

        public static SCardFunctionReturnCodes SCardDisconnect(IntPtr hCard, SCardDisposition dwDisposition)
        {
            return ToCode(Native.SCardDisconnect(hCard, (uint)dwDisposition));
        }

        /// <summary>
        /// Waits for a state change; dwEventState, cbAtr and rgbAtr of each entry are written back.
        /// The PnP notification entry gets the reader count in the upper 16 bits of its event state and
        /// reports CHANGED at once when the count differs from the one in its current state (as on
        /// Windows; pcsc-lite itself only reports changes that happen during the wait).
        /// </summary>
        public static SCardFunctionReturnCodes SCardGetStatusChange(IntPtr hContext, uint dwTimeout, SCARD_READERSTATE[] rgReaderStates, uint cReaders)
        {
            // cReaders may be smaller than the array; only the first cReaders entries are searched
            // and passed on.
            if (rgReaderStates == null || cReaders > rgReaderStates.Length)
            {
                return SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER;
            }

            var pnp = Array.FindIndex(rgReaderStates, 0, (int)cReaders, r => r.szReader == PnPNotification);
            var pnpChanged = false;
            var readerCount = 0u;
            if (pnp >= 0)
            {
                // If listing the readers fails, the method returns before any native wait and
                // leaves every entry untouched.
                var listRc = CountReaders(hContext, out readerCount);
                if (listRc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    return listRc;
                }
                // Example: a current state of 0x00020000 carries a count of 2. With three readers
                // now attached, the native wait runs with a zero timeout.
                pnpChanged = (rgReaderStates[pnp].dwCurrentState >> 16) != readerCount;
                if (pnpChanged)
                {
                    dwTimeout = 0;
                }
            }

            var rc = GetStatusChangeNative(hContext, dwTimeout, rgReaderStates, cReaders);
            if (rc == SCardFunctionReturnCodes.SCARD_F_COMM_ERROR)
            {
                // pcsc-lite reports pcscd going away during the wait as a broken connection.
                rc = SCardFunctionReturnCodes.SCARD_E_SERVICE_STOPPED;
            }

            if (pnp >= 0)
            {
                var eventState = rgReaderStates[pnp].dwEventState;
                // No change was known beforehand, but the native call flagged the PnP entry, so
                // the readers are counted again to report the new number.
                if (!pnpChanged && rc == SCardFunctionReturnCodes.SCARD_S_SUCCESS && (eventState & (uint)SCardState.SCARD_STATE_CHANGED) != 0)
                {
                    rc = CountReaders(hContext, out readerCount);
                    // If this recount fails, its error replaces the success code and the entry
                    // falls through to the unchanged branch.
                    pnpChanged = rc == SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                }
                if (pnpChanged)
                {
                    rgReaderStates[pnp].dwEventState = (readerCount << 16) | (uint)SCardState.SCARD_STATE_CHANGED;
                    // A zero-timeout poll that found no other event still counts as success,
                    // because the PnP entry itself changed.
                    rc = rc == SCardFunctionReturnCodes.SCARD_E_TIMEOUT ? SCardFunctionReturnCodes.SCARD_S_SUCCESS : rc;
                }
                else
                {
                    // Keeps the caller's count in the upper half and takes only the low state bits
                    // from pcsc-lite, whose own upper bits are an event counter.
                    rgReaderStates[pnp].dwEventState = (rgReaderStates[pnp].dwCurrentState & 0xFFFF0000) | (eventState & 0xFFFF);
                }
            }
            return rc;
        }

        /// <summary>
        /// The count comes from SCardListReaders, so having no readers gives zero with success.
        /// </summary>
        private static SCardFunctionReturnCodes CountReaders(IntPtr hContext, out uint count)
        {
            var rc = SCardListReaders(hContext, out var names);
            count = (uint)names.Count;
            return rc;
        }

        private static SCardFunctionReturnCodes GetStatusChangeNative(IntPtr hContext, uint dwTimeout, SCARD_READERSTATE[] rgReaderStates, uint cReaders)
        {

            var size = Marshal.SizeOf<NativeReaderState>();
            // At least one struct is allocated, so a cReaders of zero still yields a valid buffer.
            var buffer = Marshal.AllocHGlobal(size * (int)Math.Max(cReaders, 1));
            var names = new IntPtr[cReaders];
            try
            {
                for (var i = 0; i < cReaders; i++)
                {
                    // Each name is copied to unmanaged UTF-8 memory that must outlive the native
                    // call; the finally block frees it.
                    names[i] = Marshal.StringToCoTaskMemUTF8(rgReaderStates[i].szReader);
                    var atr = new byte[MaxAtrSize];
                    if (rgReaderStates[i].rgbAtr != null)
                    {
                        // A longer managed ATR is cut to MaxAtrSize, and cbAtr is clamped to
                        // match.
                        Array.Copy(rgReaderStates[i].rgbAtr, atr, Math.Min(MaxAtrSize, rgReaderStates[i].rgbAtr.Length));
                    }
                    var native = new NativeReaderState
                    {
                        szReader = names[i],
                        pvUserData = rgReaderStates[i].pvUserData,
                        dwCurrentState = rgReaderStates[i].dwCurrentState,
                        dwEventState = rgReaderStates[i].dwEventState,
                        cbAtr = Math.Min(rgReaderStates[i].cbAtr, MaxAtrSize),
                        rgbAtr = atr
                    };
                    // fDeleteOld is false because the buffer is fresh memory with no earlier
                    // structure to release.
                    Marshal.StructureToPtr(native, buffer + i * size, false);
                }

                var rc = ToCode(Native.SCardGetStatusChange(hContext, dwTimeout, buffer, cReaders));

                for (var i = 0; i < cReaders; i++)
                {
                    var native = Marshal.PtrToStructure<NativeReaderState>(buffer + i * size);
                    // The native length is clamped so that a bad cbAtr cannot read past the inline
                    // array; the returned rgbAtr holds only the valid bytes.
                    var atrLen = (int)Math.Min((ulong)native.cbAtr, MaxAtrSize);
                    rgReaderStates[i].dwEventState = (uint)native.dwEventState;
                    rgReaderStates[i].cbAtr = (uint)atrLen;
                    rgReaderStates[i].rgbAtr = native.rgbAtr.AsSpan(0, atrLen).ToArray();
                }
                return rc;
            }
            finally
            {
                // This runs even when the native call or marshalling throws. Slots never filled
                // hold IntPtr.Zero, which FreeCoTaskMem ignores.
                foreach (var name in names)
                {
                    Marshal.FreeCoTaskMem(name);
                }
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Names of the readers pcscd knows; no reader is success with an empty list.
        /// </summary>
        public static SCardFunctionReturnCodes SCardListReaders(IntPtr hContext, out List<string> readerNames)
        {
            readerNames = new List<string>();
            nuint len = 0;
            // The first call passes a null buffer and only asks for the length in bytes of the
            // double-NUL-terminated name list.
            var rc = ToCode(Native.SCardListReaders(hContext, IntPtr.Zero, null, ref len));
            if (rc == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
            {
                var buffer = new byte[(int)len];
                // len is passed again and updated to the bytes actually written, which bounds the
                // decode below.
                rc = ToCode(Native.SCardListReaders(hContext, IntPtr.Zero, buffer, ref len));
                if (rc == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    // Splitting on NUL with empty parts removed turns the multi-string holding
                    // names A and B, ended by two NULs, into [A, B].
                    foreach (var name in Encoding.UTF8.GetString(buffer, 0, (int)len).Split('\0', StringSplitOptions.RemoveEmptyEntries))
                    {
                        readerNames.Add(name);
                    }
                }
            }
            // pcsc-lite reports having no readers as an error; callers of this method get success
            // with an empty list instead.
            return rc == SCardFunctionReturnCodes.SCARD_E_NO_READERS_AVAILABLE ? SCardFunctionReturnCodes.SCARD_S_SUCCESS : rc;
        }

        /// <summary>
        /// Reads the ATR of a connected card.
        /// </summary>
        public static SCardFunctionReturnCodes SCardGetATR(IntPtr hCard, out byte[] atr)
        {
            atr = null;
            nuint readerLen = 0;
            // atrLen is in and out: the buffer capacity going in, the ATR length coming back.
            nuint atrLen = MaxAtrSize;
            var buffer = new byte[MaxAtrSize];
            // The reader name is not wanted, so a null buffer with length 0 is passed.
            var rc = ToCode(Native.SCardStatus(hCard, null, ref readerLen, out _, out _, buffer, ref atrLen));
            if (rc == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
            {
                atr = buffer.AsSpan(0, (int)Math.Min((ulong)atrLen, MaxAtrSize)).ToArray();
            }
            return rc;
        }

        /// <summary>
        /// validationPerformed false (or no context): release any old context, establish a new one and set the flag.
        /// validationPerformed true: re-establish only when the context is invalid or its service has gone.
        /// Establishing is tried up to retries times, spread over timeoutMs.
        /// </summary>
        public static SCardFunctionReturnCodes SCardManageContextValidityAndEstablishment(ref IntPtr hContext, ref bool validationPerformed, uint retries, uint timeoutMs)
        {
            // Fast path: a context that is already validated is only probed, not recreated.
            if (validationPerformed && hContext != IntPtr.Zero && IsContextUsable(hContext))
            {
                return SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            }

            // A stale or unvalidated context is released before a new one replaces it; the release
            // result is ignored.
            if (hContext != IntPtr.Zero)
            {
                SCardReleaseContext(hContext);
                hContext = IntPtr.Zero;
            }
            validationPerformed = false;

            // Example: retries 3 and timeoutMs 900 give a 300 ms pause between attempts, with at
            // most two sleeps. retries 0 still makes one attempt.
            var attempts = Math.Max(retries, 1);
            var pause = (int)(timeoutMs / attempts);
            var rc = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                rc = SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out hContext);
                if (rc == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    // The flag is set only on success, so a failed run leaves it false and
                    // hContext zero, and the next call tries again; the last attempt's code is
                    // returned.
                    validationPerformed = true;
                    break;
                }
                logger.Debug("SCardEstablishContext attempt {0} failed: {1}", attempt, WinScardErrorString(rc));
                if (attempt < attempts)
                {
                    Thread.Sleep(pause);
                }
            }
            return rc;
        }

        /// <summary>
        /// pcsc-lite's SCardIsValidContext only checks the client side, so the service is asked too.
        /// </summary>
        private static bool IsContextUsable(IntPtr hContext)
        {
            if (SCardIsValidContext(hContext) != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
            {
                return false;
            }
            // Any other result, including an empty reader list, counts as usable; only service
            // loss and handle errors do not.
            var rc = SCardListReaders(hContext, out _);
            return rc != SCardFunctionReturnCodes.SCARD_E_NO_SERVICE &&
                   rc != SCardFunctionReturnCodes.SCARD_E_SERVICE_STOPPED &&
                   rc != SCardFunctionReturnCodes.SCARD_E_INVALID_HANDLE;
        }

        /// <summary>
        /// Builds the attributes of an attached reader (establishes a context when hContext is zero).
        /// </summary>
        public static SCardFunctionReturnCodes GetSmartCardReaderAttributes(ref IntPtr hContext, string readerName, bool flag, Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, object> hwProperties, out SCardReaderAttribs outReaderAttribs)
        {
            outReaderAttribs = null;
            if (String.IsNullOrWhiteSpace(readerName))
            {
                return SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER;
            }

            var rc = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            if (hContext == IntPtr.Zero)
            {
                // A context created here is written back through the ref parameter and stays open
                // for the caller to reuse or release.
                rc = SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out hContext);
                if (rc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    return rc;
                }
            }

            rc = SCardListReaders(hContext, out var readers);
            if (rc != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
            {
                return rc;
            }
            // The reader name must match exactly, including case.
            if (!readers.Contains(readerName))
            {
                return SCardFunctionReturnCodes.SCARD_E_UNKNOWN_READER;
            }

            // The attributes start without a card; UpdateATRAndSCardInfo fills ATR and CardInfo
            // later.
            outReaderAttribs = new SCardReaderAttribs(readerName, hwProperties);
            return SCardFunctionReturnCodes.SCARD_S_SUCCESS;
        }

        public static string WinScardErrorString(SCardFunctionReturnCodes code)
        {
            var hex = String.Format("0x{0:X8}", (uint)code);
            // Example: SCARD_E_TIMEOUT gives "SCARD_E_TIMEOUT (0x8010000A)", and an undefined
            // 0x80100099 gives "Unknown PC/SC error (0x80100099)".
            return Enum.IsDefined(code) ? code + " (" + hex + ")" : "Unknown PC/SC error (" + hex + ")";
        }

        /// <summary>
        /// Names of the state bits set (the upper 16 bits, pcsc-lite's event counter, are left out).
        /// </summary>
        public static string SCardStateToString(SCardState state, string separator)
        {
            var names = new List<string>();
            var bits = (uint)state & 0xFFFF;
            // Flags are visited in ascending value order and each is removed from bits once named,
            // so whatever remains is exactly the undefined low bits.
            foreach (SCardState flag in Enum.GetValues<SCardState>())
            {
                if (flag != 0 && (bits & (uint)flag) == (uint)flag)
                {
                    names.Add(flag.ToString());
                    bits &= ~(uint)flag;
                }
            }
            if (bits != 0)
            {
                names.Add(String.Format("0x{0:X}", bits));
            }
            // Example: 0x00050022 with separator "|" gives
            // "SCARD_STATE_CHANGED|SCARD_STATE_PRESENT", and a value with no low bits gives
            // SCARD_STATE_UNAWARE.
            return names.Count == 0 ? SCardState.SCARD_STATE_UNAWARE.ToString() : String.Join(separator, names);
        }

        public static string SCardReadTypeToString(SCardReaderType readerType)
        {
            // Any value other than USB or VIRTUAL, including UNKNOWN, gets the generic text.
            switch (readerType)
            {
                case SCardReaderType.USB: return "USB card reader";
                case SCardReaderType.VIRTUAL: return "Virtual card reader";
                default: return "Unknown card reader";
            }
        }
    }
}
