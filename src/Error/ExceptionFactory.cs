/*
 * Turns an error code and message into a thrown SDKException, optionally wrapping an inner
 * exception; neither method ever returns normally.
 */
using System;

namespace DPFP.Error
{
    internal static class ExceptionFactory
    {
        public static void Throw(ErrorCodes ErrorCode, String Message)
        {
            Throw(null, ErrorCode, Message);
        }

        public static void Throw(Exception InnerException, ErrorCodes ErrorCode, String Message)
        {
            throw new SDKException(ErrorCode, Message, InnerException);
        }
    }
}
