namespace HSUtils
{
    /// <summary>
    /// Result of every API call. The success names of the different naming families share one value.
    /// </summary>
    public enum CommonReturnCode
    {
        OK = 0,
        NoError = OK,
        SCARD_S_SUCCESS = OK,
        SC_OK = OK,
        COMMON_SUCCESS = OK,
        FAIL,
        FALSE,
        ARGUMENT,
        InvalidArgument,
        INVALID_OPERATION,
        NOT_IMPLEMENTED,
        NOT_INITIALIZED,
        NOT_AVAILABLE,
        NOT_FOUND,
        NOT_PRESENT,
        NOT_RECOGNISED,
        NOTHING_ENUMERATED,
        READ_ONLY,
        PIN_INCORRECT,
        UnexpectedException,
        SmartCardError,
        SmartCardEnvironmentAlreadyUninitialized,
        ERROR_EXCEPTION,
        ERROR_INVALID_PARAMETER,
        ERROR_ALREADY_EXISTS,
        ERROR_NO_SYSTEM_RESOURCES,
        ERROR_NO_THREAD,
        RETURN_SCARD_ERROR,
        COMMON_ERR_INVALIDARG,
        COMMON_ERR_UNEXPECTED,
        COMMON_ERR_INSUFFICIENT_BUFFER,
        COMMON_ERR_DLL_THREAD_NOT_RUNNING,
        SC_E_MISCONFIG,
        SC_E_PROCESSORFAILMAPCARDTYPE,
        CKR_TOKEN_NOT_PRESENT,
        CKR_TOKEN_NOT_RECOGNIZED,
        CKR_ATTRIBUTE_VALUE_INVALID,
        CKR_FUNCTION_NOT_SUPPORTED,
        CKR_PIN_INCORRECT
    }

    /// <summary>
    /// SetupAPI device registry property codes, the keys of a reader's hardware properties.
    /// </summary>
    public enum HSSetupDiGetDeviceRegistryPropertyEnum
    {
        SPDRP_DEVICEDESC = 0x00,
        SPDRP_FRIENDLYNAME = 0x0C
    }
}
