using System.Collections.Generic;
using System.IO.Ports;

namespace KKMLib.Logic
{
    /// <summary>
    /// The bytes one virtual port has sent and not yet passed to the real port, and how long
    /// (in the redirector's 1-second ticks) that port has been idle.
    /// </summary>
    internal class DataTransfer
    {
        /// <summary>
        /// Ticks without new data after which the transfer counts as complete.
        /// </summary>
        private const int IdleTicks = 2;

        private readonly List<byte> _data = new List<byte>();
        private int _idleTicks;

        public DataTransfer(SerialPort port)
        {
            Port = port;
        }

        public int portId { get; set; }

        public SerialPort Port { get; }

        public bool HasPortData
        {
            get
            {
                lock (_data)
                {
                    return _data.Count > 0;
                }
            }
        }

        public bool IsComplete => _idleTicks >= IdleTicks;

        public void AddPortData(byte[] data)
        {
            lock (_data)
            {
                _data.AddRange(data);
            }
        }

        /// <summary>
        /// Returns the queued bytes and empties the queue.
        /// </summary>
        public byte[] GetPortData()
        {
            lock (_data)
            {
                byte[] data = _data.ToArray();
                _data.Clear();
                return data;
            }
        }

        public void resetTime()
        {
            _idleTicks = 0;
        }

        public void increaseTime()
        {
            _idleTicks++;
        }
    }
}
