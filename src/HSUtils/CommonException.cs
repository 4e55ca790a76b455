using System;

namespace HSUtils
{
    /// <summary> An exception that carries the CommonReturnCode that the caller hands back. </summary>
    public class CommonException : Exception
    {
        public CommonReturnCode returnCode { get; }

        public CommonException(string message, CommonReturnCode returnCode) : base(message)
        {
            this.returnCode = returnCode;
        }
    }
}
