/*
 * Bluetooth Classic controller that keeps the base class's no-op scan, connect and write members
 * and adds settable callbacks plus a pairing PIN code. No callback is invoked in this class, and
 * the PIN starts from a built-in default that callers may overwrite.
 */
namespace DormeTix.DotNet.System.IO.Bluetooth
{
    using global::System;

    public class BluetoothClassic : BluetoothController
    {
        #region ■■■■■ Interface Implementation ■■■■■ ▶
        public Action OnScanStarted { get; set; } = null;
        public Action OnScanStopped { get; set; } = null;
        public Action<string, string> OnDiscovered { get; set; } = null;
        public Action OnConnect { get; set; } = null; // 연결 시도
        public Action OnConnected { get; set; } = null; // 연결 완료
        public Action<byte[]> OnRead { get; set; } = null;
        public Action OnDisconnect { get; set; } = null; // 연결 해제 시도
        public Action OnDisconnected { get; set; } = null; // 연결 해제 완료
        public Action<string> OnError { get; set; } = null;
        #endregion
        #region ■■■■■ Variable ■■■■■ ▶
        private string _autoPairingPinCode = "0000";

        public string PinCode { get; set; }
        #endregion

        public BluetoothClassic()
        {
            // PinCode only copies the default, so reassigning PinCode never alters
            // _autoPairingPinCode.
            PinCode = _autoPairingPinCode;
        }
    }
}
