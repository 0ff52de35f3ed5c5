/*
 * Exception with no message of its own and no extra data.
 */
using System;

namespace KKMLib.KKM
{
    public class ToLongSessionException : Exception
    {
        public ToLongSessionException() 
        {
        }
    }
}
