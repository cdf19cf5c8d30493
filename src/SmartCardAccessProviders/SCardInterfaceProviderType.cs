using System;

namespace SmartCardAccessProviders
{
    /// <summary>
    /// Processor types a card can be driven through. The registry's provider names are the same
    /// values as the processor names: Win10NGC is the vendor middleware, PIV is the CIV API.
    /// </summary>
    [Flags]
    public enum SCardInterfaceProviderType
    {
        UnknownInterfaceProviderType = 0,
        SMARTCARD_PROCESSOR_MIDDLEWARE = 1,
        SMARTCARD_PROCESSOR_PKCS11CSP = 2,
        SMARTCARD_PROCESSOR_CIVAPI = 4,
        Win10NGCProvider = SMARTCARD_PROCESSOR_MIDDLEWARE,
        PKCS11Provider = SMARTCARD_PROCESSOR_PKCS11CSP,
        PIVProvider = SMARTCARD_PROCESSOR_CIVAPI,
        AllSCardInterfacesProviderType = SMARTCARD_PROCESSOR_MIDDLEWARE | SMARTCARD_PROCESSOR_PKCS11CSP | SMARTCARD_PROCESSOR_CIVAPI
    }
}
