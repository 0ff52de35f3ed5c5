using Atol.Drivers10.Fptr;
using KKMCommon.Models;
using KKMLib.Models;
using KKMLib.Utility;
using NLog;
using System.IO.Ports;
using System.Timers;
using Timer = System.Timers.Timer;

namespace KKMLib.Logic
{
    public static class FenlefenWin32
    {
        /// <summary>
        /// Passes the XML to the native printer library as a zero-terminated ANSI string. The result
        /// is always true, whatever the library does.
        /// </summary>
        public static bool PrintFromXml(string xml)
        {
            LoggerModel.Create(LogLevel.Debug, $"FenlefenWin32Lib - печать через библиотеку: {xml}");
            FenlefenWin32Interop.PrintFromXML(xml);

            return true;
        }
    }
}
