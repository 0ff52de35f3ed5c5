using KKMCommon.Models;
using NLog;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace KKMLib.Logic
{
    /// <summary>
    /// Sends raw bytes (printer commands) to a named printer queue, past its driver.
    /// </summary>
    static class RawPrinterHelper
    {
        /// <summary>
        /// Sends count bytes at pBytes to the printer as a raw job (lp -d name -o raw); true when the
        /// job was accepted.
        /// </summary>
        public static bool SendBytesToPrinter(string printerName, IntPtr pBytes, int count)
        {
            var bytes = new byte[count];
            Marshal.Copy(pBytes, bytes, 0, count);

            var info = new ProcessStartInfo("lp", $"-d \"{printerName}\" -o raw")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var lp = Process.Start(info))
            {
                lp.StandardInput.BaseStream.Write(bytes, 0, count);
                lp.StandardInput.Close();
                string error = lp.StandardError.ReadToEnd();
                lp.StandardOutput.ReadToEnd();
                lp.WaitForExit();
                if (lp.ExitCode != 0)
                    LoggerModel.Create(LogLevel.Error, $"Принтер {printerName} - ошибка отправки команды: {error.Trim()}");
                return lp.ExitCode == 0;
            }
        }
    }
}
