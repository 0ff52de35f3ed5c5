/*
 * Exception whose message is a fixed prefix followed by the given number.
 */
using System;

namespace KKMLib.KKM
{
    public class AnotherCheckOpenException : Exception
    {
        public AnotherCheckOpenException(int n)
            : base("AnotherCheckOpenException "+n)
        {

        }
    }
}
