using System.Runtime.InteropServices;

namespace KKMLib.Logic
{
    static class FenlefenWin32Interop
    {
        /// <summary>
        /// The native function takes the XML as a zero-terminated ANSI string with cdecl calling,
        /// and its return is an integer status code.
        /// </summary>
        [DllImport("FenlefenWin32Lib.dll", EntryPoint = "fenlefen_PrintFromXML", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PrintFromXML(string xml_text);
    }
}
