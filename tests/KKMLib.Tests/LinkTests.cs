/*
 * Drives the two link clients, WebSocketClient and SSLSocketClient, against LinkPeer, an
 * in-process server that records every JSON message it receives. It also checks TaskQueue's
 * per-key worker threads and DownloadFile's caching under Resources. The client tests share Keep
 * as their receive callback and AssertAcknowledges as a common exchange. Each client is stopped in
 * a finally block, and WorkerEnded then confirms that its private worker thread exits.
 */
using KKMCommon.Models;
using KKMLib.Helper;
using KKMLib.Logic;
using KKMLib.Models;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static KKMLib.Tests.Shared;

namespace KKMLib.Tests
{
    [Collection("Device")]
    public class LinkTests
    {
        [Fact]
        public void WebSocketClientRegistersSendsQueuedAndLogsAcknowledgesAndFailsOver()
        {
            string text = "проба журнала " + Guid.NewGuid();
            var received = new BlockingCollection<ResponseSample>();
            LoggerTarget.SetLoggerKkmServer(true);
            using (var peer = new LinkPeer())
            {
                // The first address is a free port with nothing listening, so the client must move
                // on to the second one, where the peer is. The callback records everything the
                // client receives into received.
                var client = new WebSocketClient(new[] { $"ws://127.0.0.1:{FreePort()}/", $"ws://127.0.0.1:{peer.Port}/" }, "KKM-7", Keep(received));
                try
                {
                    // These are queued before any link exists, and must arrive in the order they
                    // were added.
                    foreach (string n in new[] { "1", "2", "3" })
                        client.AddElementDelayedData(new RequestSample { Type = "q", DataString = n });
                    // SetLoggerKkmServer(true) routes log records over the link, so this record
                    // should come back as a "log" message.
                    LoggerModel.Create(LogLevel.Info, text);

                    JObject registration = peer.Wait(Msg("system", 0, "KKM-7"), 12);
                    // The registration must be the very first message the peer sees, ahead of the
                    // queued data.
                    Assert.Same(registration, peer.All(j => true)[0]);
                    Assert.NotNull(peer.Wait(Msg("q", 0, "3")));
                    Assert.Equal(new[] { "1", "2", "3" }, peer.All(Msg("q")).Select(j => (string)j["DataString"]));
                    Assert.NotNull(peer.Wait(j => (string)j["Type"] == "log" && (string)j.SelectToken("DataObject.Exchange") == "sulog"
                        && (string)j.SelectToken("DataObject.Data.Message") == text));

                    // The acknowledgement exchange runs only after the queued data and the log
                    // record have been checked.
                    AssertAcknowledges(peer, received);
                    // A message longer than the client's 8 KB buffer, with a letter across its end.
                    string data = new string('ж', 5000);
                    // The payload is 31 + 10000 + 2 = 10033 bytes, since each 'ж' is 2 bytes in
                    // UTF-8. That is over 125, so Send uses the 16-bit length header.
                    peer.Send($"{{\"UniqIdMessage\":\"u-5\",\"Data\":\"{data}\"}}");
                    Assert.True(received.TryTake(out ResponseSample big, 5000));
                    Assert.Equal(data, big.Data);
                    // An "echo" message is expected from the client within 12 seconds.
                    Assert.NotNull(peer.Wait(Msg("echo"), 12));
                }
                finally
                {
                    // Logging over the link is switched off before stopping, so later log records
                    // are not sent to a client that is closing.
                    LoggerTarget.SetLoggerKkmServer(false);
                    client.StopProcess();
                }
                // The worker thread must end within 3 s of StopProcess.
                Assert.True(WorkerEnded(client));
            }
        }

        [Fact]
        public void TaskQueueRunsEachPrinterInOrderOnItsOwnThread()
        {
            // TaskQueue is static, so GUID-suffixed keys keep these queues separate from those of
            // any other run.
            string p1 = "p1-" + Guid.NewGuid(), p2 = "p2-" + Guid.NewGuid();
            var done = new ConcurrentQueue<Tuple<string, int, int>>();
            var p2Ran = new ManualResetEventSlim();
            bool p1SawP2 = false;
            // Each job records its key, its sequence number and the thread it ran on.
            Func<string, int, bool> job = (id, n) => { done.Enqueue(Tuple.Create(id, n, Thread.CurrentThread.ManagedThreadId)); return true; };

            // p1's first job blocks for up to 5 s waiting for p2's job, which was added later.
            // p1SawP2 is true only if p2 runs on a separate thread while p1 is busy.
            TaskQueue.AddTask(p1, () => { p1SawP2 = p2Ran.Wait(5000); return job(p1, 1); });
            TaskQueue.AddTask(p1, () => job(p1, 2));
            TaskQueue.AddTask(p1, () => job(p1, 3));
            TaskQueue.AddTask(p2, () => { p2Ran.Set(); return job(p2, 1); });

            Assert.True(Poll(() => done.Count == 4));
            Assert.True(p1SawP2);
            var first = done.Where(d => d.Item1 == p1).ToList();
            Assert.Equal(new[] { 1, 2, 3 }, first.Select(d => d.Item2));
            // All three p1 jobs ran on a single thread, and p2's job ran on a different one.
            Assert.Single(first.Select(d => d.Item3).Distinct());
            Assert.NotEqual(first[0].Item3, done.Single(d => d.Item1 == p2).Item3);

            // A job that throws is passed over, and a job added just as the worker finds its queue
            // empty still runs.
            TaskQueue.AddTask(p1, () => throw new InvalidOperationException());
            // Each iteration adds one job and waits for it, so every add lands just after the
            // worker has emptied its queue. Any add lost in that window would time out and name
            // the iteration.
            for (int i = 0; i < 200; i++)
            {
                var ran = new ManualResetEventSlim();
                TaskQueue.AddTask(p1, () => { ran.Set(); return true; });
                Assert.True(ran.Wait(5000), "job " + i);
            }
        }

        // The client's callback: keeps each message, acknowledges "yes" at once and "later" only
        // when the next message has come.
        internal static Action<ResponseSample, Action<bool>> Keep(BlockingCollection<ResponseSample> received)
        {
            // Shared by every message the returned callback receives; it holds at most one
            // deferred acknowledgement.
            Action<bool> pending = null;
            return (m, ack) =>
            {
                received.Add(m);
                // A deferred "later" acknowledgement is confirmed only when the next message
                // arrives.
                pending?.Invoke(true);
                pending = m.Data == "later" ? ack : null;
                // Every message is first acknowledged false except "yes". A "later" message
                // therefore gets ack(false) now and ack(true) on the next message.
                ack(m.Data == "yes");
            };
        }

        /// <summary>
        /// Send and check sequence: u-1 "no" is never acknowledged; u-2 "yes" produces a system
        /// message with Info 1 naming u-2. u-3 "later" is acknowledged only when u-4 arrives, while
        /// u-4 itself stays unacknowledged.
        /// </summary>
        internal static void AssertAcknowledges(LinkPeer peer, BlockingCollection<ResponseSample> received)
        {
            peer.Send("{\"UniqIdMessage\":\"u-1\",\"Data\":\"no\"}");
            Assert.True(received.TryTake(out ResponseSample m, 5000));
            Assert.Equal("u-1", m.UniqIdMessage);
            peer.Send("{\"UniqIdMessage\":\"u-2\",\"Data\":\"yes\"}");
            Assert.True(received.TryTake(out m, 5000));
            Assert.Equal("yes", m.Data);
            Assert.NotNull(peer.Wait(Msg("system", 1, "u-2")));
            // A 0-second Wait checks only what has already arrived. u-2's acknowledgement is
            // already there, and u-1's would have been sent before it on the same link.
            Assert.Null(peer.Wait(Msg("system", 1, "u-1"), 0));
            peer.Send("{\"UniqIdMessage\":\"u-3\",\"Data\":\"later\"}");
            peer.Send("{\"UniqIdMessage\":\"u-4\",\"Data\":\"no\"}");
            Assert.NotNull(peer.Wait(Msg("system", 1, "u-3")));
            Assert.Null(peer.Wait(Msg("system", 1, "u-4"), 0));
            // Drains received so later assertions see only new messages.
            while (received.TryTake(out m)) { }
        }

        /// <summary>
        /// Builds a matcher on Type, Info and, when data is given, DataString. The default Info 0
        /// is the form the registration uses.
        /// </summary>
        internal static Func<JObject, bool> Msg(string type, int info = 0, string data = null) =>
            j => (string)j["Type"] == type && (int)j["Info"] == info && (data == null || (string)j["DataString"] == data);

        /// <summary>
        /// Reads the client's private m_thread field by reflection and joins it for up to 3 s. The
        /// result is true only if the worker has exited.
        /// </summary>
        internal static bool WorkerEnded(object client) =>
            ((Thread)client.GetType().GetField("m_thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client)).Join(3000);
    }

    public class LinkPeerTests
    {
        [Fact]
        public void SslSocketClientRegistersAndAcknowledgesOverTls()
        {
            string dir = Path.Combine(Path.GetTempPath(), "eda1-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // A self-signed certificate and key for CN eda1, valid for one day, written
            // unencrypted (-nodes).
            OpenSsl(dir, "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=eda1 -addext subjectAltName=DNS:eda1 -keyout k.pem -out c.pem");
            // Packs the certificate and key into s.pfx with an empty password, using the SHA1/3DES
            // PBE and SHA1 MAC options given here.
            OpenSsl(dir, "pkcs12 -export -in c.pem -inkey k.pem -out s.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            // Mono's TLS trusts the PEM files in ~/.config/.mono/new-certs/Trust, named by subject hash.
            string trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
            Directory.CreateDirectory(trust);
            // The trust file name is the certificate's subject hash plus ".0", as printed by
            // openssl x509 -hash.
            string anchor = Path.Combine(trust, OpenSsl(dir, "x509 -hash -noout -in c.pem").Trim() + ".0");
            File.Copy(Path.Combine(dir, "c.pem"), anchor, true);
            var received = new BlockingCollection<ResponseSample>();
            try
            {
                // Given a certificate, the peer serves TLS with newline-framed JSON instead of
                // WebSocket.
                using (var peer = new LinkPeer(new X509Certificate2(Path.Combine(dir, "s.pfx"), "")))
                {
                    var client = new SSLSocketClient($"127.0.0.1:{peer.Port}", "KKM-8", LinkTests.Keep(received));
                    try
                    {
                        Assert.NotNull(peer.Wait(LinkTests.Msg("system", 0, "KKM-8")));
                        LinkTests.AssertAcknowledges(peer, received);
                        // Two messages in one write both come; a link the server closes is opened again.
                        peer.Send("{\"UniqIdMessage\":\"u-5\"}\n{\"UniqIdMessage\":\"u-6\"}");
                        Assert.True(received.TryTake(out ResponseSample m, 5000));
                        Assert.Equal("u-5", m.UniqIdMessage);
                        Assert.True(received.TryTake(out m, 5000));
                        Assert.Equal("u-6", m.UniqIdMessage);
                        // Disposing the server side of the link makes the client reconnect, and a
                        // second registration message then shows up.
                        peer.CloseLink();
                        Assert.True(Poll(() => peer.All(LinkTests.Msg("system", 0, "KKM-8")).Count == 2, 12));
                    }
                    finally
                    {
                        client.StopProcess();
                    }
                    Assert.True(LinkTests.WorkerEnded(client));
                }
            }
            finally
            {
                // The trust anchor lives in the user's profile, not in dir, so it is deleted
                // separately.
                File.Delete(anchor);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void DownloadFileFetchesOnceAndResolvesUnderResources()
        {
            string name = Guid.NewGuid().ToString("N") + ".txt";
            string resources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");
            Directory.CreateDirectory(resources);
            string prefix = $"http://127.0.0.1:{FreePort()}/";
            int hits = 0;
            var http = new HttpListener { Prefixes = { prefix } };
            http.Start();
            Task.Run(() =>
            {
                // The loop serves requests until http.Stop makes GetContext fail, which ends the
                // task. Each request is counted.
                for (HttpListenerContext ctx; (ctx = http.GetContext()) != null; ctx.Response.Close())
                {
                    Interlocked.Increment(ref hits);
                    // "логотип" is 7 Cyrillic letters, 2 bytes each in UTF-8, hence 14 bytes.
                    ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes("логотип"), 0, 14);
                }
            });
            try
            {
                string path = DownloadFile.DownloadAndGetFullPath(prefix + "img/" + name);
                // The file is saved under Resources by its bare name; the "img/" segment of the
                // URL is dropped.
                Assert.Equal(Path.Combine(resources, name), path);
                Assert.Equal("логотип", File.ReadAllText(path));
                // A second call for the same URL returns the same path, and the hit count of 1
                // shows no new request was made.
                Assert.Equal(path, DownloadFile.DownloadAndGetFullPath(prefix + "img/" + name));
                Assert.Equal(1, hits);
                // A bare file name resolves to the copy already in Resources; a name with no file
                // there gives "".
                Assert.Equal(path, DownloadFile.DownloadAndGetFullPath(name));
                Assert.Equal("", DownloadFile.DownloadAndGetFullPath("missing-" + name));
            }
            finally
            {
                http.Stop();
                File.Delete(Path.Combine(resources, name));
            }
        }

        /// <summary>
        /// Runs openssl in dir with stdout captured, requires exit code 0, and returns the output;
        /// the hash query relies on that output.
        /// </summary>
        static string OpenSsl(string dir, string args)
        {
            var p = Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output;
        }
    }

    /// <summary>
    /// The agent's server for one link client on 127.0.0.1, keeping each JSON message it sends:
    /// TLS with newline-framed JSON when given a certificate, else WebSocket (RFC 6455 by hand,
    /// since Mono's HttpListener has no WebSocket support).
    /// </summary>
    internal class LinkPeer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, which Port reports back.
        /// </summary>
        private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<JObject> m_got = new List<JObject>();
        private readonly X509Certificate2 m_tls;
        /// <summary>
        /// The current link, which Send and CloseLink act on; it is null until a client has
        /// connected.
        /// </summary>
        private Stream m_link;

        public LinkPeer(X509Certificate2 tls = null)
        {
            m_tls = tls;
            m_listener.Start();
            // The accept loop exits when m_listener.Stop makes AcceptTcpClient throw. Errors
            // inside Serve are swallowed so that a dropped link still lets a reconnecting client
            // be accepted.
            Task.Run(() =>
            {
                // One link at a time, for as long as the peer listens.
                while (true)
                {
                    Stream s;
                    try { s = m_listener.AcceptTcpClient().GetStream(); }
                    catch (Exception) { return; }
                    try { Serve(s); }
                    catch (Exception) { }
                }
            });
        }

        public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;

        private void Serve(Stream s)
        {
            if (m_tls != null)
            {
                var ssl = new SslStream(s);
                ssl.AuthenticateAsServer(m_tls);
                m_link = ssl;
                var reader = new StreamReader(ssl);
                // Each line is one JSON message; the loop ends when the client closes the stream.
                for (string line; (line = reader.ReadLine()) != null;) Add(line);
                return;
            }
            string head = "";
            while (!head.EndsWith("\r\n\r\n")) head += (char)s.ReadByte();
            string key = Regex.Match(head, @"Sec-WebSocket-Key: *(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
            // The accept value is Base64(SHA-1(key + the fixed GUID the WebSocket protocol
            // defines)), which the client checks.
            string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            Write(s, Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
            m_link = s;
            while (true)
            {
                byte[] h = Read(s, 2);
                // The low 7 bits give the payload length. A value of 126 means a 16-bit length
                // follows, and 127 a 64-bit one, folded big-endian: bytes 0x27 0x31 give 10033.
                long length = h[1] & 127;
                if (length >= 126) length = Read(s, length == 126 ? 2 : 8).Aggregate(0L, (l, b) => l << 8 | b);
                // Client frames are always masked, so a 4-byte mask is read and XORed over the
                // payload, cycling every 4 bytes.
                byte[] mask = Read(s, 4), data = Read(s, (int)length);
                for (int i = 0; i < data.Length; i++) data[i] ^= mask[i % 4];
                // Opcode 8 is a close frame: the peer answers with an empty close frame and ends
                // this link.
                if ((h[0] & 15) == 8)
                {
                    Write(s, new byte[] { 0x88, 0 });
                    return;
                }
                Add(Encoding.UTF8.GetString(data));
            }
        }

        public void Send(string json)
        {
            byte[] data = Encoding.UTF8.GetBytes(m_tls != null ? json + "\n" : json);
            // 0x81 marks a final text frame. Server frames are unmasked; lengths of 126 and above
            // use the 126 marker plus a big-endian 16-bit length, e.g. 10033 gives 0x81, 126,
            // 0x27, 0x31.
            byte[] head = data.Length < 126 ? new byte[] { 0x81, (byte)data.Length } : new byte[] { 0x81, 126, (byte)(data.Length >> 8), (byte)data.Length };
            Write(m_link, m_tls != null ? data : head.Concat(data).ToArray());
        }

        public void CloseLink() => m_link.Dispose();

        private void Add(string json)
        {
            lock (m_got) m_got.Add(JObject.Parse(json));
        }

        public List<JObject> All(Func<JObject, bool> match)
        {
            lock (m_got) return m_got.Where(match).ToList();
        }

        /// <summary>
        /// Returns the first recorded message that matches, polling for up to sec seconds, or null
        /// if none arrives. A sec of 0 only checks what has already arrived.
        /// </summary>
        public JObject Wait(Func<JObject, bool> match, int sec = 5)
        {
            JObject found = null;
            Poll(() => (found = All(match).FirstOrDefault()) != null, sec);
            return found;
        }

        public void Dispose()
        {
            // Stopping the listener ends the accept loop, and disposing the link ends any read
            // that Serve is blocked in.
            m_listener.Stop();
            m_link?.Dispose();
        }

        private static void Write(Stream s, byte[] data) => s.Write(data, 0, data.Length);

        private static byte[] Read(Stream s, int n)
        {
            byte[] buffer = new byte[n];
            // Loops until n bytes have been read, since a single Read may return fewer. A
            // zero-byte read means the link closed and raises EndOfStreamException, which ends
            // Serve.
            for (int i = 0, r; i < n; i += r)
                if ((r = s.Read(buffer, i, n - i)) == 0) throw new EndOfStreamException();
            return buffer;
        }
    }
}
