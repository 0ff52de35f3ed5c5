/*
 * Keeps a TLS connection over TCP to one host and port open on a background thread, and starts a
 * new attempt 5 seconds after each session ends. Each session first registers with a system
 * message that carries the kkm value. After that, a timer sends an echo every 10 seconds while the
 * worker thread reads newline-delimited JSON replies. Each reply goes to the callback given to the
 * constructor, and when that callback reports true the message id is acknowledged back to the
 * server. The timer, the callbacks and the registration all write through SendMessage, which holds
 * one lock while writing.
 */
using KKMCommon.Models;
using KKMLib.Models;
using NLog;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace KKMLib.Logic
{
    public class SSLSocketClient
    {
        /// <summary>
        /// Parsed from the constructor's connection string. The port stays 0 when the string has no
        /// colon, and both fields keep their defaults when it has more than one colon.
        /// </summary>
        private readonly string m_server = "";
        private readonly int m_port;
        private TcpClient m_client;
        private SslStream m_sslStream;
        private Timer m_timerEcho;
        /// <summary>
        /// Milliseconds between echo messages, so 10 000 gives one echo every 10 seconds.
        /// </summary>
        private int m_periodEcho = 10000;
        private readonly string m_kkm;
        private readonly Action<ResponseSample, Action<bool>> d_MessageReceivedCallback;
        private Thread m_thread;
        private readonly object m_lockSend = new object();
        /// <summary>
        /// Decoded text not yet split into messages. It lives across ReadMessage calls, so a chunk
        /// holding the end of one message and the start of the next loses nothing.
        /// </summary>
        private readonly StringBuilder m_messageData = new StringBuilder();
        private readonly Decoder m_decoder = Encoding.UTF8.GetDecoder();

        /// <summary>
        /// Raised with true once a session has registered, and with false after every return from
        /// Connect, including attempts that never connected.
        /// </summary>
        public event EventHandler<bool> e_StatusConnected;

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        public SSLSocketClient(string a_connect, string a_kkm, Action<ResponseSample, Action<bool>> a_messageReceivedCallback)
        {
            m_kkm = a_kkm;
            d_MessageReceivedCallback = a_messageReceivedCallback;

            char[] charSeparators = new char[] { ':' };

            // Example: "host:9000" splits into two parts, giving server "host" and port 9000,
            // while "host" alone keeps port 0. A non-numeric port makes int.Parse throw here,
            // before the worker thread starts.
            string[] result = a_connect.Split(charSeparators);

            if (result.Length < 2)
            {
                m_server = result[0];
            }

            if (result.Length == 2)
            {
                m_port = int.Parse(result[1]);
                m_server = result[0];
            }

            m_thread = new Thread(StartWork);
            m_thread.Start();
        }

        private void StartWork()
        {
            // Connect blocks for the whole session, so each pass is one connection attempt plus,
            // if it succeeds, the time the link stays up.
            while (true)
            {
                Connect();

                // The timer belongs to the session that just ended; unhooking and disposing it
                // stops echoes for that session.
                if (m_timerEcho != null)
                {
                    m_timerEcho.Elapsed -= OnTimedEvent;
                    m_timerEcho.Stop();
                    m_timerEcho.Dispose();
                }

                e_StatusConnected?.Invoke(this, false);

                // Waits 5 seconds before the next attempt, both after a failed connect and after a
                // dropped session.
                Thread.Sleep(5000);
            }
        }

        public void StopProcess()
        {
            // The worker is aborted first so its loop does not open a new session while the timer,
            // stream and client are being closed.
            m_thread?.Abort();
            m_timerEcho?.Stop();
            m_timerEcho?.Dispose();
            m_sslStream?.Close();
            m_client?.Close();
        }

        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Keepalive sent every m_periodEcho milliseconds while a session is up: an echo
            // request with no data.
            RequestSample l_request = new RequestSample
            {
                Type = "echo",
                Info = 0,
                DataString = ""
            };
            SendMessage(l_request);
        }

        /// <summary>
        /// Reads messages until the stream stops being readable. An IOException, such as a dropped
        /// socket or the peer closing the link, ends the session quietly.
        /// </summary>
        private void ReceiveMessage()
        {
            try
            {
                // Bytes left from the previous session belong to no message of this one.
                m_messageData.Clear();
                // The decoder is reset as well, so a half-read UTF-8 sequence from the dead link
                // cannot join the first bytes of the new one.
                m_decoder.Reset();
                while (true)
                {
                    if (!m_sslStream.CanRead) break;
                    ResponseSample l_messageBox = ReadMessage(m_sslStream);

                    // Null means a blank line or JSON that did not parse, and the loop simply
                    // reads on.
                    if (l_messageBox != null)
                    {
                        HandlerMessage(l_messageBox);
                        Thread.Sleep(1);
                    }
                }
            }
            catch (IOException)
            {

            }
        }

        private void HandlerMessage(ResponseSample a_message)
        {
            if (a_message == null)
                return;

            // Each callback acknowledges its own message's id, however late it reports back.
            d_MessageReceivedCallback(a_message, a_result => ProcessResult(a_result, a_message.UniqIdMessage));
        }

        private void ProcessResult(bool a_result, string a_uniqIdMessage)
        {
            // Only a true result is acknowledged; on false nothing is sent for this id.
            if (!a_result) return;
            // The acknowledgement is type "system" with Info 1 and the handled message's id.
            RequestSample l_request = new RequestSample
            {
                Type = "system",
                Info = 1,
                DataString = a_uniqIdMessage
            };
            SendMessage(l_request);
        }

        /// <summary>
        /// Collects bytes until a newline appears or the peer closes (Read returns 0), and takes
        /// one message up to the newline; what follows it waits for the next call. The one decoder
        /// carries partial UTF-8 sequences across 2048-byte chunks.
        /// </summary>
        private ResponseSample ReadMessage(SslStream sslStream)
        {
            ResponseSample l_returnValue = null;
            byte[] l_buffer = new byte[2048];
            int l_bytes = -1;
            // Loops until the buffer holds a newline or Read returns 0 at end of stream. l_bytes
            // starts at -1, so at least one Read happens whenever no complete message is buffered
            // yet.
            while (m_messageData.ToString().IndexOf("\n") == -1 && l_bytes != 0)
            {
                l_bytes = sslStream.Read(l_buffer, 0, l_buffer.Length);
                char[] l_chars = new char[m_decoder.GetCharCount(l_buffer, 0, l_bytes)];
                m_decoder.GetChars(l_buffer, 0, l_bytes, l_chars, 0);
                m_messageData.Append(l_chars);
            }

            // The peer has closed the link and nothing is left to read.
            if (m_messageData.Length == 0)
                throw new EndOfStreamException();

            // Example: buffered "{a}\n{b" yields "{a}" and leaves "{b" for the next call. With no
            // newline at end of stream, l_end is -1 and the whole remainder is taken as the last
            // message.
            int l_end = m_messageData.ToString().IndexOf("\n");
            string l_messageData = m_messageData.ToString(0, l_end == -1 ? m_messageData.Length : l_end);
            m_messageData.Remove(0, l_end == -1 ? m_messageData.Length : l_end + 1);

            // A blank line gives an empty string and returns null without parsing.
            if (l_messageData != "")
            {
                try
                {
                    // Malformed JSON yields null, which the caller skips.
                    l_returnValue = JsonConvert.DeserializeObject<ResponseSample>(l_messageData);
                }
                catch (Exception)
                {
                }
                return l_returnValue;
            }

            return l_returnValue;
        }

        private void Connect()
        {
            try
            {
                var cts = new CancellationTokenSource();
                // The 5-second limit is passed to the task that wraps the network stream. The
                // TcpClient constructor before it connects synchronously.
                cts.CancelAfter(TimeSpan.FromSeconds(5));

                try
                {
                    m_client = new TcpClient(m_server, m_port);
                    Task.Factory.StartNew(() =>
                        {
                            m_sslStream = new SslStream(m_client.GetStream(), false);
                        }, cts.Token).Wait(cts.Token);
                }
                catch (OperationCanceledException)
                {
                    m_client = null;
                    m_sslStream = null;
                }
                catch (Exception)
                {
                    m_client = null;
                    m_sslStream = null;
                }

                if(m_sslStream==null)
                    throw new Exception();

                // Performs the TLS handshake as client with a fixed target host name; a handshake
                // failure throws and ends this attempt.
                m_sslStream?.AuthenticateAsClient("eda1");

                // The registration message, type "system" with Info 0 and the kkm value, is sent
                // before the echo timer starts, so it is the first message of each session.
                RequestSample l_firstRequest = new RequestSample
                {
                    Type = "system",
                    Info = 0,
                    DataString = m_kkm
                };
                SendMessage(l_firstRequest);

                m_timerEcho = new Timer(m_periodEcho);
                m_timerEcho.Elapsed += OnTimedEvent;
                m_timerEcho.Start();
                e_StatusConnected?.Invoke(this, true);
                // Blocks until the stream closes or a read fails; the finally block then closes
                // both objects.
                ReceiveMessage();
            }
            catch (Exception)
            {
            }
            finally
            {
                m_sslStream?.Close();
                m_client?.Close();
            }
        }

        /// <summary>
        /// Appends "\n" as the frame delimiter that ReadMessage expects. The lock serializes sends
        /// from the timer, the callbacks and the registration.
        /// </summary>
        public void SendMessage(RequestSample a_message)
        {
            string l_message = "";

            try
            {
                l_message = JsonConvert.SerializeObject(a_message) + "\n";
            }
            catch (Exception)
            {
            }

            // A serialization failure leaves the string empty, and the message is dropped without
            // notice.
            if (l_message == "")
                return;

            // With no stream, as before the first connect, the message is dropped. Write errors
            // are not caught here and reach the caller.
            if (m_sslStream != null)
            {
                byte[] l_message_bytes = Encoding.UTF8.GetBytes(l_message);
                lock (m_lockSend)
                    m_sslStream.Write(l_message_bytes, 0, l_message_bytes.Length);
            }
        }

        /// <summary>
        /// Tears down the echo timer, waits 5 seconds and runs Connect on the calling thread.
        /// </summary>
        private void Reconnect()
        {
            if (m_timerEcho != null)
            {
                m_timerEcho.Elapsed -= OnTimedEvent;
                m_timerEcho.Stop();
                m_timerEcho.Dispose();
            }

            Thread.Sleep(5000);

            Connect();
        }

        /// <summary>
        /// Rejects every certificate, whatever the policy errors.
        /// </summary>
        private bool ValidateCertificate(
            Object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return false;
        }
    }
}
