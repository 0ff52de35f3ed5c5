namespace KKMCommon.Messages
{
    /// <summary>
    /// Versions read from the register when it is connected.
    /// </summary>
    public class KkmInfo
    {
        /// <summary>Firmware version.</summary>
        public string FirmwareVersion { get; set; }
        /// <summary>Configuration version.</summary>
        public string ConfigurationVersion { get; set; }
        /// <summary>Fiscal data format version (120 = FFD 1.2).</summary>
        public uint FfdVersion { get; set; }
        /// <summary>Version of the register's driver.</summary>
        public string AtolVersion { get; set; }
    }
}
