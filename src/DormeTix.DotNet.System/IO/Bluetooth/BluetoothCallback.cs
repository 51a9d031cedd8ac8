/*
 * Abstract base whose subclasses must supply a scan-start handler.
 */
namespace DormeTix.DotNet.System.IO.Bluetooth
{
    using global::System;

    public abstract class BluetoothCallback
    {
        public abstract void OnScanStarted();
    }
}
