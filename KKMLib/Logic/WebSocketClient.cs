/*
 * Keeps a WebSocket session to one of several server addresses alive on a background thread. It
 * moves to the next address after a failed attempt and retries 5 seconds after every session ends.
 * Each session registers with the kkm value first. A one-second timer then sends an echo every 10
 * seconds, flushes requests queued through AddElementDelayedData and forwards buffered log
 * entries. Meanwhile the session's own thread reads JSON messages and passes them to the
 * constructor's callback, and a true result from the callback is acknowledged with the message id.
 * SendMessage carries every outgoing message and reports whether it went out, could not be
 * serialized, or found no usable connection.
 */
using KKMCommon.Models;
using KKMLib.Models;
using NLog;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace KKMLib.Logic
{
    public class WebSocketClient
    {
        /// <summary>
        /// Server addresses tried in turn; _Iterator is the index of the address used for the next
        /// attempt.
        /// </summary>
        private readonly string[] m_uri = new string[0];
        private int _Iterator;
        private ClientWebSocket m_client;
        private Timer m_timerEcho;
        /// <summary>
        /// Milliseconds between echoes. The timer ticks every second and sends an echo only when
        /// this much time has passed since m_lastTimeTimer.
        /// </summary>
        private int m_periodEcho = 10000;
        private readonly string m_kkm;
        private readonly Action<ResponseSample, Action<bool>> d_MessageReceivedCallback;
        private Thread m_thread;
        private DateTime m_lastTimeTimer = DateTime.MinValue;
        private readonly object m_lockClose = new object();
        private readonly object m_lockSend = new object();

        /// <summary>
        /// Requests waiting for the timer to send them. A request stays at the front while the
        /// connection is unusable, so their order is kept.
        /// </summary>
        private LinkedList<RequestSample> m_dataLinkedList = new LinkedList<RequestSample>();

        public event EventHandler<bool> e_StatusConnected;

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        public WebSocketClient(string[] a_uri, string a_kkm, Action<ResponseSample, Action<bool>> a_messageReceivedCallback)
        {
            m_kkm = a_kkm;
            d_MessageReceivedCallback = a_messageReceivedCallback;
            m_uri = a_uri;
            m_thread = new Thread(StartWork);
            m_thread.Start();
        }

        /// <summary>
        /// Does not send directly: a later timer tick picks the request up, and the timer exists
        /// only while a session is open.
        /// </summary>
        public void AddElementDelayedData(RequestSample a_request)
        {
            lock (m_dataLinkedList)
            {
                m_dataLinkedList.AddLast(a_request);
            }
        }

        private void StartWork()
        {
            while (true)
            {
                // ConnectAsync runs the whole session, including the blocking receive loop, on a
                // pool thread, and this thread waits for it to end.
                Task.Run(() => ConnectAsync()).Wait();

                if (m_timerEcho != null)
                {
                    m_timerEcho.Elapsed -= OnTimedEvent;
                    m_timerEcho.Stop();
                    m_timerEcho.Dispose();
                }

                // Reported after every attempt, including one that never connected.
                e_StatusConnected?.Invoke(this, false);

                Thread.Sleep(5000);
            }
        }

        public void StopProcess()
        {
            // Aborting the worker first keeps its loop from opening a new session during shutdown.
            m_thread?.Abort();
            m_timerEcho?.Stop();
            m_timerEcho?.Dispose();
            Close();
        }

        public async Task CloseAsync()
        {
            try
            {
                await m_client?.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
            }
            catch (Exception ex)
            {
                LoggerModel.Create(LogLevel.Error,
                    $"ККМ веб-сокет клиент - ошибка при закрытии соединения WebSocket (async): {ex}");
            }
        }

        public void Close()
        {
            lock (m_lockClose)
            {
                // Nothing to do once the socket is already closed or aborted.
                if (m_client?.State == WebSocketState.Closed || m_client?.State == WebSocketState.Aborted)
                    return;

                try
                {
                    // With a null client the chain yields null, the ?? turns the test into false
                    // and Abort is skipped. Otherwise a close handshake that does not finish
                    // within 5 seconds is cut short with Abort.
                    if (!m_client?.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None)
                        .Wait(TimeSpan.FromSeconds(5)) ?? false)
                    {
                        m_client?.Abort();
                    }
                }
                catch (Exception ex)
                {
                    LoggerModel.Create(LogLevel.Error,
                        $"ККМ веб-сокет клиент - ошибка при закрытии соединения WebSocket: {ex}");
                }
            }
        }

        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Example: with a 10 000 ms period and a tick each second, an echo goes out on about
            // every tenth tick after connect.
            if (DateTime.Now - m_lastTimeTimer >= TimeSpan.FromMilliseconds(m_periodEcho))
            {
                m_lastTimeTimer = DateTime.Now;
                RequestSample l_request = new RequestSample
                {
                    Type = "echo",
                    Info = 0,
                    DataString = ""
                };
                SendMessage(l_request);
            }

            lock (m_dataLinkedList)
            {
                // At most 11 requests go out per tick, because index runs from 0 to 10 before the
                // check stops the loop. A request that meets a dead connection stays first and
                // ends the flush. One that cannot be serialized (SendState.Object) is removed and
                // lost.
                int index = 0;
                while (m_dataLinkedList.Count > 0)
                {
                    if (index > 10) break;
                    index++;
                    RequestSample obj = m_dataLinkedList.First.Value;
                    if (SendMessage(obj) == SendState.Connection)
                        break;

                    m_dataLinkedList.RemoveFirst();
                }
            }

            // When log forwarding is on, up to 10 entries per tick are sent as type "log" inside a
            // RequestRabbit. An entry that fails for lack of a connection is put back at the tail
            // of the queue, and the tick ends.
            if (LoggerTarget.IsLoggerKkmServer())
            {
                if (LoggerTarget.GetConcurrentElasticLogs().Count > 0)
                {
                    int index = 0;
                    do
                    {
                        if (!LoggerTarget.GetConcurrentElasticLogs().TryDequeue(out ElasticLogger eLog)) break;

                        index++;
                        RequestSample obj = new RequestSample
                        {
                            Type = "log",
                            Info = 0,
                            DataString = "",
                            DataObject = new RequestRabbit
                            {
                                Exchange = "sulog",
                                Route = "",
                                Data = eLog
                            }
                        };
                        if (SendMessage(obj) == SendState.Connection)
                        {
                            LoggerTarget.GetConcurrentElasticLogs().Enqueue(eLog);
                            return;
                        }
                    } while (index < 10);
                }
            }
        }

        private async Task ConnectAsync()
        {
            try
            {
                // With no addresses the attempt fails at once. The catch then resets _Iterator to
                // 0, since 1 is not less than the length 0.
                if (m_uri.Length == 0)
                    throw new Exception("Не заданы адреса для подключения к WebSocket серверу");

                var cts = new CancellationTokenSource();
                // The 5-second token is passed only to the connect call; reads and sends later use
                // their own waits.
                cts.CancelAfter(TimeSpan.FromSeconds(5));
                m_client = new ClientWebSocket();
                Uri uri = new Uri(m_uri[_Iterator]);
                await m_client.ConnectAsync(uri, cts.Token);

                RequestSample l_firstRequest = new RequestSample
                {
                    Type = "system",
                    Info = 0,
                    DataString = m_kkm
                };
                // Registration comes first: type "system", Info 0 and the kkm value, before the
                // timer starts sending anything.
                SendMessage(l_firstRequest);

                m_timerEcho = new Timer(1000);
                // Resetting the stamp puts the first echo 10 seconds after connect rather than on
                // the first tick.
                m_lastTimeTimer = DateTime.Now;
                m_timerEcho.Elapsed += OnTimedEvent;
                m_timerEcho.Start();
                e_StatusConnected?.Invoke(this, true);
                LoggerModel.Create(LogLevel.Debug,
                    $"ККМ веб-сокет клиент - успешное подключение к WebSocket серверу {m_uri[_Iterator]}");
                // Blocks until the socket closes, a null message arrives or a read throws.
                ReceiveMessage();
            }
            catch (Exception e)
            {
                if (m_uri.Length == 0)
                    LoggerModel.Create(LogLevel.Error,
                        $"ККМ веб-сокет клиент - ошибка подключения к WebSocket серверу: {e}");
                else
                    LoggerModel.Create(LogLevel.Error,
                        $"ККМ веб-сокет клиент - ошибка подключения к WebSocket серверу {m_uri[_Iterator]}: {e}");

                // Only a thrown exception moves on to the next address, wrapping to 0 after the
                // last one. Example: with three addresses, a failure at index 2 sets it to 0. A
                // session that ends without an exception retries the same address.
                _Iterator++;
                if (_Iterator >= m_uri.Length)
                {
                    _Iterator = 0;
                }
            }
            finally
            {
                // Runs after success and failure alike, so the socket is closed before StartWork
                // waits and retries.
                Close();
            }
        }

        private ResponseSample ReadMessage()
        {
            ResponseSample l_returnValue = null;
            // A message larger than 8192 bytes arrives over several receives and is joined until
            // EndOfMessage.
            var buffer = new ArraySegment<byte>(new byte[8192]);
            WebSocketReceiveResult result;
            StringBuilder messageData = new StringBuilder();
            Decoder decoder = Encoding.UTF8.GetDecoder();
            do
            {
                // Blocks on the async receive. The one decoder carries a multibyte character split
                // across chunks over to the next one.
                result = Task.Run(() => m_client.ReceiveAsync(buffer, CancellationToken.None)).Result;

                char[] chars = new char[decoder.GetCharCount(buffer.Array, 0, result.Count)];
                decoder.GetChars(buffer.Array, 0, result.Count, chars, 0);
                var str = new string(chars);

                // A close frame ends reading with null, which ReceiveMessage treats as the end of
                // the session.
                if (result.CloseStatus.HasValue)
                {
                    return null;
                }

                messageData.Append(str);
            } while (!result.EndOfMessage);

            // An empty or unparsable message also gives null and so ends the session as well;
            // parse errors are logged together with the text.
            if (messageData.ToString() != "")
            {
                try
                {
                    l_returnValue = JsonConvert.DeserializeObject<ResponseSample>(messageData.ToString());
                }
                catch (Exception e)
                {
                    LoggerModel.Create(LogLevel.Error,
                        $"ККМ веб-сокет клиент - ошибка дессериализации объекта, полученного от сервера: {e}, объект: {messageData}");
                }

                return l_returnValue;
            }

            return l_returnValue;
        }

        private void ReceiveMessage()
        {
            try
            {
                while (true)
                {
                    // Checked before each read, so a socket closed by a failed send or by Close
                    // stops the loop.
                    if (m_client?.State == WebSocketState.Closed) break;
                    if (m_client?.State == WebSocketState.Aborted) break;
                    ResponseSample l_messageBox = ReadMessage();

                    if (l_messageBox != null)
                    {
                        HandlerMessage(l_messageBox);
                        Thread.Sleep(1);
                        continue;
                    }

                    // Any null from ReadMessage ends the loop, whereas a handled message continues
                    // it.
                    break;
                }
            }
            catch (IOException ex)
            {
                LoggerModel.Create(LogLevel.Error, $"ККМ веб-сокет клиент - соединение с сервером прервано: {ex}");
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
            // Only a true result is acknowledged, with type "system", Info 1 and the message id.
            if (!a_result) return;
            RequestSample l_request = new RequestSample
            {
                Type = "system",
                Info = 1,
                DataString = a_uniqIdMessage
            };
            SendMessage(l_request);
        }

        public SendState SendMessage(RequestSample a_message)
        {
            string l_message = "";

            try
            {
                l_message = JsonConvert.SerializeObject(a_message) + "\n";
            }
            catch (Exception e)
            {
                LoggerModel.Create(LogLevel.Error,
                    $"ККМ веб-сокет клиент - ошибка сериализации объекта для отправки его на сервер: {e}");
            }

            // A serialization failure is reported as SendState.Object, which lets the timer's
            // flush drop the request instead of retrying it.
            if (l_message == "")
                return SendState.Object;

            // ClientWebSocket allows only one send at a time, so the timer, the callbacks and the
            // registration all send under this one lock.
            lock (m_lockSend)
            {
                try
                {
                    byte[] l_messageBytes = Encoding.UTF8.GetBytes(l_message);
                    if (m_client == null)
                    {
                        return SendState.Connection;
                    }

                    if (m_client?.State == WebSocketState.Closed || m_client?.State == WebSocketState.Aborted)
                    {
                        return SendState.Connection;
                    }

                    // A send that does not finish within 5 seconds is reported as
                    // SendState.Connection without closing the socket. An exception is logged
                    // instead and closes the socket.
                    if (m_client?.SendAsync(new ArraySegment<byte>(l_messageBytes), WebSocketMessageType.Text, true,
                            CancellationToken.None).Wait(TimeSpan.FromSeconds(5)) == true)
                    {
                        return SendState.Success;
                    }
                }
                catch (Exception e)
                {
                    LoggerModel.Create(LogLevel.Error, $"ККМ веб-сокет клиент - ошибка отправки данных на WebSocket сервер: {e}");
                    Close();
                }
            }

            return SendState.Connection;
        }

        /// <summary>
        /// Tears down the echo timer, waits 5 seconds and runs one connection attempt on the
        /// calling thread.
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

            Task.Run(() => ConnectAsync()).Wait();
        }
    }
}
