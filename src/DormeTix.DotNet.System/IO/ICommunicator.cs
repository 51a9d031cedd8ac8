/*
 * Defines the serial baud rates and a communication contract for scanning, connecting, timed reads
 * and writes, and discarding buffers.
 */
namespace DormeTix.DotNet.System.IO
{
    /// <summary>
    /// Each member's value equals its bit rate, so (int)Baudrate._9600 is 9600 and can be passed on
    /// as a numeric rate.
    /// </summary>
    public enum Baudrate
    {
        _4800 = 4800,
        _9600 = 9600,
        _14400 = 14400,
        _19200 = 19200,
        _38400 = 38400,
        _56000 = 56000,
        _57600 = 57600,
        _115200 = 115200,
        _128000 = 128000,
        _256000 = 256000
    }
    public interface ICommunicator
    {
        #region Properties
        Baudrate Baudrate { get; set; }
        int ReadTimeout { get; set; }
        int WriteTimeout { get; set; }
        bool IsScanning { get; }
        bool IsConnected { get; }
        bool UseAutoRead { get; set; }
        #endregion
        #region Methods
        void Dispose();
        void Scan();
        void StopScan();
        void Connect(string peripheralId, Baudrate baudrate);
        void Disconnect();
        void Write(byte[] data);
        byte[] Read();
        byte[] Read(int length);
        byte[] ReadByte();
        void DiscardInBuffer();
        void DiscardOutBuffer();
        #endregion
    }
}
