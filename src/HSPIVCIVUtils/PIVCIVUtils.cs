using HSPIVAPIWrapper;
using HSUtils;

namespace HSPIVCIVUtils
{
    public static class PIVCIVUtils
    {
        /// <summary>
        /// Maps a CIV API result to the common code; a locked PIN maps to FALSE, as on the middleware path.
        /// </summary>
        public static CommonReturnCode PIVAPIReturnCodeToCommonReturnCode(PIVAPIReturnCode civReturnCode)
        {
            switch (civReturnCode)
            {
                case PIVAPIReturnCode.PIV_OK: return CommonReturnCode.OK;
                case PIVAPIReturnCode.PIV_OBJECT_NOT_FOUND: return CommonReturnCode.NOT_FOUND;
                case PIVAPIReturnCode.PIV_INVALID_ARGUMENT: return CommonReturnCode.ARGUMENT;
                case PIVAPIReturnCode.PIV_PIN_INCORRECT: return CommonReturnCode.PIN_INCORRECT;
                case PIVAPIReturnCode.PIV_PIN_LOCKED: return CommonReturnCode.FALSE;
                case PIVAPIReturnCode.PIV_NOT_INITIALIZED: return CommonReturnCode.NOT_INITIALIZED;
                default: return CommonReturnCode.FAIL;
            }
        }
    }
}
