/*
 * Declares a status enum, defaulting to Nothing with Unknow at minus one, and a send-state enum.
 */
using System;

namespace KKMLib.Models
{
    public enum EnumStatus
    {
        Unknow     = -1,
        Nothing    = 0,
        Process    = 1,
        Success    = 2,
        Error      = 3
    }

    public enum SendState
    {
        Success,
        Object,
        Connection
    }
}
