/*
 * Declares optional callbacks for scan start and stop, discovery, connecting, incoming bytes,
 * disconnecting and errors; each is nullable and unset until assigned.
 */
using System;

namespace DormeTix.DotNet.System.IO.Bluetooth
{
    public class BluetoothLE : BluetoothController
    {
        public Action? OnScanStarted { get; set; }
        public Action? OnScanStopped { get; set; }
        public Action<string, string>? OnDiscovered { get; set; }
        public Action? OnConnect { get; set; }
        public Action? OnConnected { get; set; }
        public Action<byte[]>? OnRead { get; set; }
        public Action? OnDisconnect { get; set; }
        public Action? OnDisconnected { get; set; }
        public Action<string>? OnError { get; set; }
    }
}
