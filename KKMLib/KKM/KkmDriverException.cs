/*
 * Driver error exception that keeps the numeric code and formats its message as "(code) message".
 */
using System;

namespace KKMLib.KKM
{
    public class KkmDriverException : Exception
    {
        public readonly int ErrorCode;

        public KkmDriverException(int code, string message)
            : base(String.Format("({0}) {1}", code, message))
        {
            ErrorCode = code;
        }
    }
}
