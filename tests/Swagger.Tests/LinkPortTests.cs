/*
 * socat makes three pty pairs; the redirector gets one end of each, and the test opens the other
 * ends, with real2 acting as the device and a2 and b2 as clients. The test checks that client
 * writes reach the device, that the device's reply goes back only to the client that asked, and
 * that a second client's request is held until the first exchange ends. A Run that fails on a
 * missing port must leave the redirector able to run again.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using KKMLib.Logic;
using Xunit;

namespace Swagger.Tests
{
    /// <summary>
    /// VirtualPortRedirector runs here, on .NET: Mono's SerialPort cannot open a pseudo-terminal
    /// and never raises DataReceived.
    /// </summary>
    public class LinkPortTests
    {
        [Fact]
        public void TwoVirtualPortsShareOneRealPort()
        {
            // The trailing slash lets link names be appended directly.
            string path = Directory.CreateTempSubdirectory("vpr").FullName + "/";
            var pairs = new[] { "real", "a", "b" }
                .Select(n => Process.Start("socat", $"pty,raw,echo=0,link={path}{n}1 pty,raw,echo=0,link={path}{n}2")).ToList();
            var redirector = new VirtualPortRedirector();
            try
            {
                // socat creates its links asynchronously, so this waits until the test's ends
                // exist.
                Assert.True(Poll(() => new[] { "real2", "a2", "b2" }.All(n => File.Exists(path + n)), 5));
                redirector.SetRealPort(path + "real1", 9600);
                redirector.SetPort(1, path + "a1", 9600);
                // A port that fails to open undoes the run, so it can be started again.
                redirector.SetPort(2, path + "missing", 9600);
                // Assert.Throws<Exception> requires exactly Exception, not a subclass.
                Assert.Throws<Exception>(() => redirector.Run());
                redirector.SetPort(2, path + "b1", 9600);
                redirector.Run();
                using var device = Open(path + "real2");
                using var a = Open(path + "a2");
                using var b = Open(path + "b2");

                a.Write("A?");
                Assert.Equal("A?", Read(device, 2, 2));
                b.Write("B?");
                device.Write("a!");
                Assert.Equal("a!", Read(a, 2, 2));
                // After a's reply, nothing has reached b, and the device still has not received
                // B?, because b's request is held back.
                Assert.Equal(0, b.BytesToRead + device.BytesToRead);

                // This allows more time, since B? is forwarded only after a's exchange completes.
                Assert.Equal("B?", Read(device, 2, 5));
                device.Write("b!");
                Assert.Equal("b!", Read(b, 2, 2));
                Assert.Equal(0, a.BytesToRead);
            }
            finally
            {
                // The redirector stops before socat is killed; the recursive delete removes the
                // links.
                redirector.Stop();
                pairs.ForEach(p => p.Kill());
                Directory.Delete(path, true);
            }
        }

        private static SerialPort Open(string name)
        {
            var port = new SerialPort(name, 9600);
            port.Open();
            return port;
        }

        private static string Read(SerialPort port, int count, int sec)
        {
            var text = new StringBuilder();
            // Poll's result is ignored; a short read returns what arrived and fails the caller's
            // Assert.Equal instead.
            Poll(() =>
            {
                text.Append(port.ReadExisting());
                return text.Length >= count;
            }, sec);
            return text.ToString();
        }

        private static bool Poll(Func<bool> done, int sec)
        {
            // This checks every 50 ms and returns false once sec seconds pass without done.
            for (var sw = Stopwatch.StartNew(); !done(); Thread.Sleep(50))
                if (sw.Elapsed.TotalSeconds > sec) return false;
            return true;
        }
    }
}
