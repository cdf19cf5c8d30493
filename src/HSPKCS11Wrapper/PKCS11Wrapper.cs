/*
 * Wraps one PKCS#11 module. The constructor tries to load it, C_Initialize must succeed before any
 * slot, session or object call, and C_Finalize ends that state; isInitialized only records this,
 * because callers such as ExecuteP11Action and the slot lookup check it, not these methods. Every
 * native result passes through Log, which turns the CKR into a PKCS11ReturnCode and traces
 * failures. Calls that return variable-length data make two native calls: one for the length, one
 * with a buffer. Attribute templates are built into unmanaged CK_ATTRIBUTE arrays and freed in
 * finally blocks, so no call leaves template memory behind.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.LowLevelAPI80;
using NLog;
using P11 = Net.Pkcs11Interop.LowLevelAPI80;

namespace HSPKCS11Wrapper
{
    /// <summary>
    /// One loaded PKCS#11 module. Hands each call on to the Pkcs11Interop low-level API for 64-bit
    /// Unix (CK_ULONG is 8 bytes); session handles are given out as the <c>uint</c> the callers use.
    /// PINs are passed as ASCII, as the card API handles them (a non-ASCII character becomes '?'), so a
    /// PIN of n characters is n bytes long.
    /// </summary>
    public class PKCS11Wrapper
    {
        /// <summary>
        /// Shared by all instances; Log writes each non-OK code here at debug level.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Null when the module failed to load. C_Initialize and C_Finalize test it and return
        /// CKR_GENERAL_ERROR; all other calls go through Library, which throws instead.
        /// </summary>
        private readonly Pkcs11Library _library;

        /// <summary>
        /// Pkcs11Interop imports dlopen from "libdl"; glibc 2.34+ ships only libdl.so.2, so map the name
        /// (the fix the Pkcs11Interop maintainer documents).
        /// </summary>
        static PKCS11Wrapper()
        {
            try
            {
                // Only the name "libdl" is redirected; returning IntPtr.Zero for any other name
                // lets the runtime's default probing load it.
                NativeLibrary.SetDllImportResolver(typeof(Pkcs11Library).Assembly, (name, assembly, path) =>
                    (name == "libdl" && NativeLibrary.TryLoad("libdl.so.2", out IntPtr handle)) ? handle : IntPtr.Zero);
            }
            catch (InvalidOperationException)
            {
                // The application has set its own resolver for Pkcs11Interop already.
            }
        }

        /// <summary>
        /// Loads the module by path or soname (e.g. libopencryptoki.so.0). A module that fails to load
        /// leaves <see cref="isP11LibraryLoaded"/> false.
        /// </summary>
        public PKCS11Wrapper(string libraryPath)
        {
            // Set before the load attempt, so both the load error message and Library's exception
            // can name the module.
            LibraryPath = libraryPath;
            try
            {
                // A bad path or missing module throws here; the catch logs and swallows it, so the
                // constructor itself never fails on a load error.
                _library = new Pkcs11Library(libraryPath);
            }
            catch (Exception e)
            {
                logger.Error("Failed to load PKCS#11 module '" + libraryPath + "': " + e.Message);
            }
        }

        public string LibraryPath { get; }

        public bool isP11LibraryLoaded => _library != null;

        /// <summary>True between a successful C_Initialize and C_Finalize.</summary>
        public bool isInitialized { get; private set; }

        public PKCS11ReturnCode C_Initialize(CK_C_INITIALIZE_ARGS initArgs)
        {
            if (_library == null)
                return PKCS11ReturnCode.CKR_GENERAL_ERROR;
            // Only the flags are copied; the mutex callback fields of the interop arguments stay
            // unset.
            P11.CK_C_INITIALIZE_ARGS args = (initArgs == null) ? null : new P11.CK_C_INITIALIZE_ARGS() { Flags = initArgs.flags };
            PKCS11ReturnCode rv = Log("C_Initialize", _library.C_Initialize(args));
            // An already initialized module is usable, so it also counts as initialized, but that
            // code is still returned to the caller.
            if (rv == PKCS11ReturnCode.CKR_OK || rv == PKCS11ReturnCode.CKR_CRYPTOKI_ALREADY_INITIALIZED)
                isInitialized = true;
            return rv;
        }

        public PKCS11ReturnCode C_Finalize(IntPtr pReserved)
        {
            if (_library == null)
                return PKCS11ReturnCode.CKR_GENERAL_ERROR;
            // Cleared before the native call, so the wrapper reads as uninitialized even when
            // C_Finalize fails.
            isInitialized = false;
            return Log("C_Finalize", _library.C_Finalize(pReserved));
        }

        public PKCS11ReturnCode C_GetSlotList(bool tokenPresent, out ulong[] slotList)
        {
            // Never null: empty when a call fails or no slot matches.
            slotList = new ulong[0];
            ulong count = 0;
            // A null buffer asks the module only for the number of slots.
            PKCS11ReturnCode rv = Log("C_GetSlotList", Library.C_GetSlotList(tokenPresent, null, ref count));
            if (rv != PKCS11ReturnCode.CKR_OK || count == 0)
                return rv;
            ulong[] slots = new ulong[count];
            // The second call rewrites count with the number actually filled; if it shrank, say
            // from 3 to 2, the array is cut to slots[..2]. If more slots appeared, the module's
            // error is returned and the list stays empty.
            rv = Log("C_GetSlotList", Library.C_GetSlotList(tokenPresent, slots, ref count));
            if (rv == PKCS11ReturnCode.CKR_OK)
                slotList = (slots.Length == (int)count) ? slots : slots[..(int)count];
            return rv;
        }

        public PKCS11ReturnCode C_GetSlotInfo(ulong slotID, out CK_SLOT_INFO info)
        {
            info = new CK_SLOT_INFO();
            return Log("C_GetSlotInfo", Library.C_GetSlotInfo(slotID, ref info));
        }

        public PKCS11ReturnCode C_GetTokenInfo(ulong slotID, out CK_TOKEN_INFO info)
        {
            info = new CK_TOKEN_INFO();
            return Log("C_GetTokenInfo", Library.C_GetTokenInfo(slotID, ref info));
        }

        /// <summary>Opens a serial session, read-write when asked.</summary>
        public PKCS11ReturnCode C_OpenSession(ulong slotID, bool readWrite, out uint session)
        {
            ulong handle = 0;
            // PKCS#11 requires CKF_SERIAL_SESSION on every session; CKF_RW_SESSION is added only
            // for read-write.
            ulong flags = CKF.CKF_SERIAL_SESSION | (readWrite ? CKF.CKF_RW_SESSION : 0);
            PKCS11ReturnCode rv = Log("C_OpenSession", Library.C_OpenSession(slotID, flags, IntPtr.Zero, IntPtr.Zero, ref handle));
            // The cast happens even on failure, when the handle is still 0; a handle above uint's
            // range throws OverflowException instead of being truncated.
            session = checked((uint)handle);
            return rv;
        }

        public PKCS11ReturnCode C_CloseSession(uint session)
        {
            return Log("C_CloseSession", Library.C_CloseSession(session));
        }

        public PKCS11ReturnCode C_GetSessionInfo(uint session, out CK_SESSION_INFO info)
        {
            info = new CK_SESSION_INFO();
            return Log("C_GetSessionInfo", Library.C_GetSessionInfo(session, ref info));
        }

        public PKCS11ReturnCode C_Login(uint session, CK_USER_TYPE userType, string pin)
        {
            // A null PIN is sent as zero bytes; the length passed is the byte count, so "1234"
            // goes as 4 bytes.
            byte[] pinBytes = Encoding.ASCII.GetBytes(pin ?? string.Empty);
            return Log("C_Login", Library.C_Login(session, (CKU)userType, pinBytes, (ulong)pinBytes.Length));
        }

        public PKCS11ReturnCode C_Logout(uint session)
        {
            return Log("C_Logout", Library.C_Logout(session));
        }

        /// <summary>Sets the user PIN; the session must be logged in as SO.</summary>
        public PKCS11ReturnCode C_InitPIN(uint session, string pin)
        {
            // Same ASCII conversion and null handling as C_Login.
            byte[] pinBytes = Encoding.ASCII.GetBytes(pin ?? string.Empty);
            return Log("C_InitPIN", Library.C_InitPIN(session, pinBytes, (ulong)pinBytes.Length));
        }

        /// <summary>Changes the PIN of the user the session is logged in as (user when not logged in).</summary>
        public PKCS11ReturnCode C_SetPIN(uint session, string oldPin, string newPin)
        {
            byte[] oldBytes = Encoding.ASCII.GetBytes(oldPin ?? string.Empty);
            byte[] newBytes = Encoding.ASCII.GetBytes(newPin ?? string.Empty);
            return Log("C_SetPIN", Library.C_SetPIN(session, oldBytes, (ulong)oldBytes.Length, newBytes, (ulong)newBytes.Length));
        }

        /// <summary>
        /// C_FindObjectsInit / C_FindObjects / C_FindObjectsFinal: every object matching the template.
        /// Template values may be bool, ulong, uint, string, byte[] or a CKO/CKK/CKC value.
        /// </summary>
        public PKCS11ReturnCode FindObjects(uint session, (CKA type, object value)[] template, out List<ulong> objects)
        {
            objects = new List<ulong>();
            // Built before the try, so the finally frees exactly the attributes that exist.
            CK_ATTRIBUTE[] attrs = BuildTemplate(template);
            try
            {
                PKCS11ReturnCode rv = Log("C_FindObjectsInit", Library.C_FindObjectsInit(session, attrs, (ulong)attrs.Length));
                if (rv != PKCS11ReturnCode.CKR_OK)
                    return rv;
                // Results are fetched 32 handles at a time until a call returns none; 70 matches
                // take calls returning 32, 32, 6 and 0.
                ulong[] found = new ulong[32];
                ulong count = 0;
                do
                {
                    rv = Log("C_FindObjects", Library.C_FindObjects(session, found, (ulong)found.Length, ref count));
                    // The rv test stops count from being read after a failed call.
                    for (ulong i = 0; rv == PKCS11ReturnCode.CKR_OK && i < count; i++)
                        objects.Add(found[i]);
                } while (rv == PKCS11ReturnCode.CKR_OK && count > 0);
                // Called after every successful init, even when C_FindObjects failed, so the
                // session's search ends and a later FindObjects can start; the first error takes
                // precedence over Final's.
                PKCS11ReturnCode finalRv = Log("C_FindObjectsFinal", Library.C_FindObjectsFinal(session));
                return (rv != PKCS11ReturnCode.CKR_OK) ? rv : finalRv;
            }
            finally
            {
                FreeTemplate(attrs);
            }
        }

        /// <summary>Reads one attribute of an object as raw bytes.</summary>
        public PKCS11ReturnCode C_GetAttributeValue(uint session, ulong objectHandle, CKA type, out byte[] value)
        {
            value = null;
            // The first call uses an attribute with no value buffer, so the module fills in only
            // valueLen.
            CK_ATTRIBUTE[] attrs = new CK_ATTRIBUTE[] { CkaUtils.CreateAttribute(type) };
            try
            {
                PKCS11ReturnCode rv = Log("C_GetAttributeValue", Library.C_GetAttributeValue(session, objectHandle, attrs, 1));
                if (rv != PKCS11ReturnCode.CKR_OK)
                    return rv;
                // A buffer of exactly the reported length is allocated; errors such as a sensitive
                // attribute are already returned by the first call.
                attrs[0].value = UnmanagedMemory.Allocate((int)attrs[0].valueLen);
                rv = Log("C_GetAttributeValue", Library.C_GetAttributeValue(session, objectHandle, attrs, 1));
                if (rv == PKCS11ReturnCode.CKR_OK)
                    CkaUtils.ConvertValue(ref attrs[0], out value);
                return rv;
            }
            finally
            {
                // Frees the value buffer on every path, including a failed second call.
                FreeTemplate(attrs);
            }
        }

        public PKCS11ReturnCode C_CreateObject(uint session, (CKA type, object value)[] template, out ulong objectHandle)
        {
            objectHandle = 0;
            CK_ATTRIBUTE[] attrs = BuildTemplate(template);
            try
            {
                return Log("C_CreateObject", Library.C_CreateObject(session, attrs, (ulong)attrs.Length, ref objectHandle));
            }
            finally
            {
                FreeTemplate(attrs);
            }
        }

        public PKCS11ReturnCode C_DestroyObject(uint session, ulong objectHandle)
        {
            return Log("C_DestroyObject", Library.C_DestroyObject(session, objectHandle));
        }

        public PKCS11ReturnCode C_GenerateKeyPair(uint session, CK_MECHANISM mechanism, (CKA type, object value)[] publicKeyTemplate,
                                                  (CKA type, object value)[] privateKeyTemplate, out ulong publicKey, out ulong privateKey)
        {
            publicKey = 0;
            privateKey = 0;
            // The parameter pointer is passed through as is; its memory stays with the caller and
            // is not freed here.
            P11.CK_MECHANISM mech = ToP11Mechanism(mechanism);
            CK_ATTRIBUTE[] pubAttrs = BuildTemplate(publicKeyTemplate);
            CK_ATTRIBUTE[] privAttrs = BuildTemplate(privateKeyTemplate);
            try
            {
                // Both handles stay 0 unless the module writes them.
                return Log("C_GenerateKeyPair", Library.C_GenerateKeyPair(session, ref mech, pubAttrs, (ulong)pubAttrs.Length,
                                                                          privAttrs, (ulong)privAttrs.Length, ref publicKey, ref privateKey));
            }
            finally
            {
                FreeTemplate(pubAttrs);
                FreeTemplate(privAttrs);
            }
        }

        /// <summary>C_SignInit + C_Sign: signs data with the key and mechanism (single part).</summary>
        public PKCS11ReturnCode Sign(uint session, CK_MECHANISM mechanism, ulong keyHandle, byte[] data, out byte[] signature)
        {
            signature = null;
            P11.CK_MECHANISM mech = ToP11Mechanism(mechanism);
            // After C_SignInit the operation stays active; the null-buffer C_Sign below only
            // reports the signature length and does not end it.
            PKCS11ReturnCode rv = Log("C_SignInit", Library.C_SignInit(session, ref mech, keyHandle));
            if (rv != PKCS11ReturnCode.CKR_OK)
                return rv;
            ulong len = 0;
            rv = Log("C_Sign", Library.C_Sign(session, data, (ulong)data.Length, null, ref len));
            if (rv != PKCS11ReturnCode.CKR_OK)
                return rv;
            byte[] buffer = new byte[len];
            rv = Log("C_Sign", Library.C_Sign(session, data, (ulong)data.Length, buffer, ref len));
            if (rv == PKCS11ReturnCode.CKR_OK)
                signature = buffer[..(int)len];
            return rv;
        }

        /// <summary>
        /// Turns an unloaded module into a PKCS11Exception carrying CKR_GENERAL_ERROR, which
        /// ExecuteP11Action catches and returns as its code.
        /// </summary>
        private Pkcs11Library Library => _library ?? throw new PKCS11Exception("PKCS#11 module '" + LibraryPath + "' is not loaded",
                                                                                PKCS11ReturnCode.CKR_GENERAL_ERROR);

        private static P11.CK_MECHANISM ToP11Mechanism(CK_MECHANISM mechanism)
        {
            // The uint mechanism value widens to CK_ULONG unchanged, so CKM_SHA256_RSA_PKCS stays
            // 0x40.
            return new P11.CK_MECHANISM()
            {
                Mechanism = (ulong)mechanism.mechanism,
                Parameter = mechanism.pParameter,
                ParameterLen = mechanism.ulParameterLen
            };
        }

        private static CK_ATTRIBUTE[] BuildTemplate((CKA type, object value)[] template)
        {
            // A null template yields an empty attribute array, which the callers pass with a
            // length of 0.
            template = template ?? new (CKA, object)[0];
            CK_ATTRIBUTE[] attrs = new CK_ATTRIBUTE[template.Length];
            for (int i = 0; i < template.Length; i++)
            {
                CKA type = template[i].type;
                // A uint is widened to ulong because CK_ULONG is 8 bytes here; CKO, CKK and CKC
                // values use their typed overloads, and any other value type throws
                // PKCS11Exception with CKR_ARGUMENTS_BAD.
                attrs[i] = template[i].value switch
                {
                    bool b => CkaUtils.CreateAttribute(type, b),
                    ulong u => CkaUtils.CreateAttribute(type, u),
                    uint u => CkaUtils.CreateAttribute(type, (ulong)u),
                    string s => CkaUtils.CreateAttribute(type, s),
                    byte[] a => CkaUtils.CreateAttribute(type, a),
                    CKO o => CkaUtils.CreateAttribute(type, o),
                    CKK k => CkaUtils.CreateAttribute(type, k),
                    CKC c => CkaUtils.CreateAttribute(type, c),
                    _ => throw new PKCS11Exception("Unsupported attribute value for " + type, PKCS11ReturnCode.CKR_ARGUMENTS_BAD)
                };
            }
            return attrs;
        }

        private static void FreeTemplate(CK_ATTRIBUTE[] attrs)
        {
            // Releases each attribute's unmanaged value buffer.
            for (int i = 0; i < attrs.Length; i++)
                UnmanagedMemory.Free(ref attrs[i].value);
        }

        private static PKCS11ReturnCode Log(string function, CKR rv)
        {
            // CKR is cast through uint; codes without a name in PKCS11ReturnCode still pass
            // through and print as numbers. A wrong PIN logs as "C_Login returned
            // CKR_PIN_INCORRECT (0x000000A0)".
            PKCS11ReturnCode code = (PKCS11ReturnCode)(uint)rv;
            if (code != PKCS11ReturnCode.CKR_OK)
                logger.Debug(function + " returned " + code + " (0x" + ((uint)code).ToString("X8") + ")");
            return code;
        }
    }
}
