using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace KKMLib.Tests
{
    // What the tests share: a free port on 127.0.0.1, what a job prints to standard output (where
    // the ATOL stand-in prints the register's output), and waiting for a condition.
    internal static class Shared
    {
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static string Printed(Action job)
        {
            var was = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { job(); }
            finally { Console.SetOut(was); }
            return output.ToString();
        }

        internal static bool Poll(Func<bool> done, int sec = 5)
        {
            for (var sw = Stopwatch.StartNew(); !done(); Thread.Sleep(50))
                if (sw.Elapsed.TotalSeconds > sec) return false;
            return true;
        }

        // Runs a command to its end and returns what it printed; it must succeed.
        internal static string Run(string file, string args, string preload = null)
        {
            var start = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["MONO_PATH"] = AppDomain.CurrentDomain.BaseDirectory;
            if (preload != null) start.EnvironmentVariables["LD_PRELOAD"] = preload;
            using (var p = Process.Start(start))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, file + " failed: " + output);
                return output;
            }
        }
    }
}
