using System;

namespace HSUtils
{
    /// <summary>
    /// Exception that carries a CommonReturnCode. Without a code it carries FAIL.
    /// </summary>
    public class CommonException : Exception
    {
        public CommonReturnCode returnCode { get; }

        public CommonException(string message) : this(message, CommonReturnCode.FAIL)
        {
        }

        public CommonException(string message, CommonReturnCode returnCode) : base(message)
        {
            this.returnCode = returnCode;
        }
    }
}
