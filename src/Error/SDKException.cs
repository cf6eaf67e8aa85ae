using System;

namespace DPFP.Error
{
    /// <summary>
    /// Thrown by every failure of the library; ErrorCode tells the failures apart.
    /// </summary>
    public class SDKException : Exception
    {
        public SDKException(ErrorCodes ErrorCode, String Message, Exception InnerException)
            : base(Message, InnerException)
        {
            this.ErrorCode = ErrorCode;
        }

        public ErrorCodes ErrorCode { get; private set; }
    }
}
