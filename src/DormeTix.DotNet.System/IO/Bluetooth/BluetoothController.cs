/*
 * Base Bluetooth controller whose members are all virtual no-ops: it reports not scanning and not
 * connected, and Connect and Disconnect return false until a subclass overrides them.
 */
namespace DormeTix.DotNet.System.IO.Bluetooth
{
    using global::System;

    public class BluetoothController
    {
        public virtual bool IsScanning { get => false; }
        public virtual bool IsConnected { get => false; }

        public virtual void StartScan() { }
        public virtual void StopScan() { }

        public virtual bool Connect(string address)
            => false;
        public virtual bool Disconnect()
            => false;
        public virtual void Write(byte[] bytes) { }
    }
}
