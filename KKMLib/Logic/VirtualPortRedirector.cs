/*
 * Shares one real serial port among several virtual serial ports. Bytes from a virtual port are
 * buffered in a DataTransfer for that port. Only the transfer held in _currentDataTransfer has its
 * bytes written to the real port, and the real port's replies go back to that transfer's port. A
 * one-second timer ages the current transfer; once it reports complete, the timer drops it and
 * hands the real port to the next waiting transfer, flushing that transfer's buffered bytes.
 * Serial data events and the timer arrive on different threads, so all of this runs under one
 * lock.
 */
using KKMCommon.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Timers;

namespace KKMLib.Logic
{
    public class VirtualPortRedirector
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The transfer that owns the real port, or null when none does.
        /// </summary>
        private DataTransfer _currentDataTransfer;

        /// <summary>
        /// Held by the ports' data events and the timer while they read or change the owner and
        /// the transfers.
        /// </summary>
        private readonly object _lock = new object();

        private SerialPort _realPort = new SerialPort();
        /// <summary>
        /// Keyed by the caller's id from SetPort; _transferQueue uses the same ids for its pending
        /// transfers.
        /// </summary>
        private Dictionary<int, SerialPort> _virtualPorts = new Dictionary<int, SerialPort>();
        private Dictionary<int, DataTransfer> _transferQueue = new Dictionary<int, DataTransfer>();

        public bool IsRun { get; private set; }

        /// <summary>
        /// Ticks every 1000 ms from construction on, whether or not Run has been called.
        /// </summary>
        Timer _timer = new Timer(1000);

        public VirtualPortRedirector()
        {
            _timer.Elapsed += timer_Elapsed;
            _timer.Start();
        }

        public void Run()
        {
            if (!IsRun)
            {
                // The real port is opened first. If that fails, the exception goes out with IsRun
                // still false and no handler attached.
                OpenPort(_realPort);
                _realPort.DataReceived += realPort_DataReceived;

                try
                {
                    foreach (KeyValuePair<int, SerialPort> port in _virtualPorts)
                    {
                        OpenPort(port.Value);
                        port.Value.DataReceived += virtualPort_DataReceived;
                    }
                }
                catch (Exception)
                {
                    // Stop closes the real port and the virtual ports opened so far.
                    IsRun = true;
                    Stop();
                    throw;
                }

                IsRun = true;
            }
        }

        public void Stop()
        {
            if (IsRun)
            {
                _realPort.DataReceived -= realPort_DataReceived;
                _realPort.Close();

                foreach (KeyValuePair<int, SerialPort> port in _virtualPorts)
                {
                    port.Value.DataReceived -= virtualPort_DataReceived;
                    port.Value.Close();
                }

                IsRun = false;
            }
        }

        /// <summary>
        /// Blank names are ignored. An existing id keeps its SerialPort and only gets the new name
        /// and baud rate. SerialPort refuses a new name while it is open, so renaming after Run
        /// raises the wrapped exception from SetPortName.
        /// </summary>
        public void SetPort(int id, string portName, int baudRate)
        {
            if (string.IsNullOrWhiteSpace(portName))
            {
                return;
            }

            SerialPort port = null;
            _virtualPorts.TryGetValue(id, out port);
            if (port == null)
            {
                port = new SerialPort();
                _virtualPorts.Add(id, port);
            }

            SetPortName(port, portName, baudRate);
        }

        public void SetRealPort(string portName, int baudRate)
        {
            SetPortName(_realPort, portName, baudRate);
        }

        private void virtualPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            lock (_lock)
            {
                SerialPort senderPort = (SerialPort)sender;
                // Finds or creates this port's transfer, then queues the bytes the port just sent.
                DataTransfer dt = GetDataTransferByPort(senderPort);
                byte[] inData = ReadPortData(senderPort);
                dt.AddPortData(inData);

                // The first virtual port to send while the real port is free becomes the owner.
                // Further data from the owner resets its time count, while data from other ports
                // is only queued.
                if (_currentDataTransfer == null) _currentDataTransfer = dt;
                if (_currentDataTransfer == dt) _currentDataTransfer.resetTime();

                // Pushes whatever the owner has queued out to the real port.
                CheckQueue();
            }
        }

        private void realPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Device replies go to the current owner only. With no owner, the bytes are read and
            // dropped, so the next owner gets none of them.
            lock (_lock)
            {
                byte[] inData = ReadPortData(_realPort);
                if (_currentDataTransfer != null)
                {
                    SendData(_currentDataTransfer.Port, inData);
                    CheckQueue();
                }
            }
        }

        /// <summary>
        /// The recursion drains the owner's buffer: each call sends one GetPortData result and
        /// calls again while HasPortData still holds.
        /// </summary>
        private void CheckQueue()
        {
            if (_currentDataTransfer != null && _currentDataTransfer.HasPortData)
            {
                SendData(_realPort, _currentDataTransfer.GetPortData());
                CheckQueue();
            }
        }

        private void SendData(SerialPort toPort, byte[] inData)
        {
            // A null chunk is skipped.
            if (inData == null)
                return;

            toPort.Write(inData, 0, inData.Length);
        }

        private byte[] ReadPortData(SerialPort port)
        {
            // Reads only as many bytes as the driver reports waiting at this moment.
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);

            return buffer;
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_lock)
            {
                if (_currentDataTransfer != null)
                {
                    _currentDataTransfer.increaseTime();
                    // Once the owner reports complete, it is removed. The first remaining transfer
                    // the dictionary enumerates becomes the owner, and its queued bytes are sent
                    // at once. With no transfer waiting, the real port stays free until a virtual
                    // port sends.
                    if (_currentDataTransfer.IsComplete)
                    {
                        _transferQueue.Remove(_currentDataTransfer.portId);
                        _currentDataTransfer = null;

                        foreach (KeyValuePair<int, DataTransfer> dt in _transferQueue)
                        {
                            _currentDataTransfer = dt.Value;
                            CheckQueue();
                            break;
                        }
                    }
                }
            }
        }

        private void OpenPort(SerialPort port)
        {
            try
            {
                port.Open();
            }
            catch (Exception e)
            {
                // Wraps the error with the port name so the message says which port failed; the
                // original error stays as InnerException.
                throw new Exception($"Порт {port.PortName} не открыт: {e.Message}", e);
            }
        }

        private void SetPortName(SerialPort port, string portName, int baudRate)
        {
            try
            {
                LoggerModel.Create(LogLevel.Info, $"ККМ сервер - установлено имя порта: {portName}, BaudRate: {baudRate}");
                port.PortName = portName;
                port.BaudRate = baudRate;
            }
            catch (Exception e)
            {
                throw new Exception($"Порт {portName} не установлен: {e.Message}", e);
            }
        }

        private DataTransfer GetDataTransferByPort(SerialPort port)
        {
            DataTransfer dt = null;
            // A port not found among the virtual ports gets id 0. Example: a port registered by
            // SetPort(2, ...) is matched by name, and its transfer is stored under key 2.
            int portId = 0;
            foreach (KeyValuePair<int, SerialPort> virtualPort in _virtualPorts)
            {
                if (virtualPort.Value.PortName == port.PortName)
                {
                    portId = virtualPort.Key;
                    _transferQueue.TryGetValue(portId, out dt);
                    break;
                }
            }
            if (dt == null)
            {
                dt = new DataTransfer(port);
                dt.portId = portId;
                _transferQueue.Add(portId, dt);
            }
            return dt;
        }

        public static List<string> GetAvailablePorts()
        {
            List<string> ports = new List<string>();
            // Builds a fresh list of the port names the system reports at the time of the call.
            foreach (string port in SerialPort.GetPortNames())
            {
                ports.Add(port);
            }
            return ports;
        }
    }
}
