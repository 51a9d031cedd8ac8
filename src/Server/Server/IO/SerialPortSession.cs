/*
 * Bridges a serial port to a JSON-RPC websocket client through SimpleSerialPort, targeting CH340
 * and CP210x chipsets with automatic, event-driven reads. Requests such as "discover", "connect",
 * "write"/"send" and "read" call into the port. Port events become "discovered", "connected",
 * "received", "disconnected", "scanStopped" and "error" notifications. A static map from port name
 * to session, locked on itself, records which session holds each port, so other sessions skip that
 * port during discovery and refuse to connect to it. DisconnectForUpload and ReconnectAfterUpload
 * let a caller release a session's port and take it back.
 */
using Fleck;
using DormeTix.DotNet.System;
using DormeTix.DotNet.System.IO;
using DormeTix.DotNet.System.IO.Ports;
using IxvaNia.Extensions;
using IxvaNia.IO.Bundle;
using IxvaNia.JsonRpc;
using System.Text.Json;
using SimpleSerialPort = DormeTix.DotNet.System.IO.Ports.SimpleSerialPort;

namespace IxvaNia.IO
{
    internal class SerialPortSession : Session
    {
        /// <summary>
        /// Shared by every session. Entries are added in OnConnected and removed on disconnect,
        /// dispose and upload release, and every access in this class locks on the dictionary.
        /// </summary>
        public static Dictionary<string, SerialPortSession> ConnectedPorts { get; } = [];

        private readonly SimpleSerialPort _simpleSerialPort;
        /// <summary>
        /// Set by Connect before the port connects, because AddConnectedPort uses it as the map key
        /// when OnConnected fires.
        /// </summary>
        private string _portName;

        internal SerialPortSession(IWebSocketConnection webSocket) : base(webSocket)
        {
            _simpleSerialPort = new SimpleSerialPort();
            _simpleSerialPort.UseAutoRead = true;
            _simpleSerialPort.UseEventReader = true;
            _simpleSerialPort.AddTargetChipset(Chipset.CH340);
            _simpleSerialPort.AddTargetChipset(Chipset.CP210x);
            _simpleSerialPort.OnScanStopped += OnScanStopped;
            _simpleSerialPort.OnDiscovered += OnDiscovered;
            _simpleSerialPort.OnConnected += OnConnected;
            _simpleSerialPort.OnDisconnected += OnDisconnected;
            _simpleSerialPort.OnRead += OnRead;
            _simpleSerialPort.OnError += OnError;

            Handlers["discover"] = (_, _) =>
            {
                _simpleSerialPort.Scan();
                return Task.FromResult((object?)null);
            };

            Handlers["stopDiscover"] = (_, _) =>
            {
                _simpleSerialPort.StopScan();
                return Task.FromResult((object?)null);
            };

            Handlers["connect"] = Connect;
            Handlers["write"] = Write;
            Handlers["read"] = Read;

            // "send" is an alias for "write".
            Handlers["send"] = Write;
        }

        /// <summary>
        /// The session is unregistered before _portName is cleared, because removal needs the name
        /// as its key.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                RemoveConnectedPort();
                _portName = null;
                _simpleSerialPort.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Refuses the request if this session is connected, or if a registered session already
        /// holds the requested port. The "baudrate" argument must be present. Registration happens
        /// later, in OnConnected, not in this method.
        /// </summary>
        private async Task<object?> Connect(string methodName, JsonElement? args)
        {
            var portName = args?.TryGetProperty("peripheralId")?.GetString();
            if (portName == null)
            {
                throw JsonRpc2Error.InvalidParams("connect request must include peripheralId").ToException();
            }

            if ((GetConnectedSession(portName)?._simpleSerialPort.IsConnected ?? false)
                || _simpleSerialPort.IsConnected)
            {
                throw JsonRpc2Error.InvalidRequest("cannot connect when already connected").ToException();
            }

            int baudrate = (args?.TryGetProperty("baudrate")?.GetInt32()).Value;

            _portName = portName;
            _simpleSerialPort.DtrEnable = true;
            // Runs the connect on the thread pool so opening the port does not block the request
            // handler.
            await Task.Run(() => _simpleSerialPort.Connect(_portName, baudrate));

            return null;
        }

        private async Task<object?> Write(string methodName, JsonElement? args)
        {
            if (_simpleSerialPort.IsConnected)
            {
                await Task.Run(() => _simpleSerialPort.Write(EncodingHelpers.DecodeBuffer(args.Value)));
            }
            else
            {
                throw JsonRpc2Error.InvalidRequest("cannot send when not connected").ToException();
            }
            return null;
        }

        /// <summary>
        /// Requires "length". A null or empty result replies null; otherwise the bytes are returned
        /// as a base64 string.
        /// </summary>
        private async Task<object?> Read(string methodName, JsonElement? args)
        {
            int length = (args?.TryGetProperty("length")?.GetInt32()).Value;

            var bytes = await Task.Run(() => _simpleSerialPort.Read(length));

            return bytes.IsNullOrEmpty() ? null : EncodingHelpers.EncodeBuffer(bytes, "base64");
        }

        private async void OnScanStopped()
        {
            await SendNotification("scanStopped", null);
        }

        /// <summary>
        /// Ports already registered to any session are not announced. The port name serves as both
        /// the name and the id.
        /// </summary>
        private async void OnDiscovered(string peripheralId)
        {
            if (GetConnectedSession(peripheralId) == null)
            {
                var parameters = new DiscoveredPeripheral
                {
                    Name = peripheralId,
                    PeripheralId = peripheralId
                };
                await SendNotification("discovered", parameters);
            }
        }

        /// <summary>
        /// Registers the port before notifying, and reports the name the port says it connected to.
        /// </summary>
        private async void OnConnected()
        {
            AddConnectedPort();
            var parameters = new DiscoveredPeripheral
            {
                Name = _simpleSerialPort.ConnectedPortName,
                PeripheralId = _simpleSerialPort.ConnectedPortName
            };
            await SendNotification("connected", parameters);
        }

        private async void OnDisconnected()
        {
            RemoveConnectedPort();
            await SendNotification("disconnected", null);
        }

        private async void OnRead(byte[] bytes)
        {
            // Empty reads are dropped; data is forwarded base64-encoded in a "received"
            // notification.
            if (bytes.IsNullOrEmpty()) return;
            string data = EncodingHelpers.EncodeBuffer(bytes, "base64");
            var parameters = new MessageBundle
            {
                Encoding = "base64",
                Message = data
            };
            await SendNotification("received", parameters);
        }

        private async void OnError(SimpleSerialPort.ErrorCode code)
        {
            await SendError(code.ToString());
        }

        private async Task SendError(string code)
        {
            var parameters = new Dictionary<string, string>
            {
                { "message", code },
            };
            await SendNotification("error", parameters);
        }

        private void AddConnectedPort()
        {
            lock (ConnectedPorts)
            {
                // The first registration for a name is kept; a later session with the same name is
                // not added.
                if (!string.IsNullOrEmpty(_portName) && !ConnectedPorts.ContainsKey(_portName))
                {
                    ConnectedPorts.Add(_portName, this);
                }
            }
        }

        private void RemoveConnectedPort()
        {
            lock (ConnectedPorts)
            {
                // Removes the entry for _portName without checking which session it points to.
                if (!string.IsNullOrEmpty(_portName) && ConnectedPorts.ContainsKey(_portName))
                {
                    ConnectedPorts.Remove(_portName);
                }
            }
        }

        public static SerialPortSession GetConnectedSession(string portName)
        {
            lock (ConnectedPorts)
            {
                // Returns null for an empty name or a name with no registered session.
                return string.IsNullOrEmpty(portName) || !ConnectedPorts.ContainsKey(portName) ? null : ConnectedPorts[portName];
            }
        }

        /// <summary>
        /// OnConnected and OnDisconnected are unhooked first, so this disconnect sends no
        /// "disconnected" notification. The session is then unregistered explicitly. Nothing
        /// happens if the port is not connected.
        /// </summary>
        public void DisconnectForUpload()
        {
            if (_simpleSerialPort != null && _simpleSerialPort.IsConnected)
            {
                _simpleSerialPort.OnConnected -= OnConnected;
                _simpleSerialPort.OnDisconnected -= OnDisconnected;
                _simpleSerialPort.Disconnect();
                RemoveConnectedPort();
            }
        }

        /// <summary>
        /// The handlers are hooked again before connecting, so this connection sends "connected"
        /// and registers through OnConnected. The extra AddConnectedPort is ignored if the name is
        /// already present. Registration uses _portName, not the portName argument.
        /// </summary>
        public void ReconnectAfterUpload(string portName, Baudrate baudrate)
        {
            if (_simpleSerialPort != null && !_simpleSerialPort.IsConnected)
            {
                _simpleSerialPort.OnConnected += OnConnected;
                _simpleSerialPort.OnDisconnected += OnDisconnected;
                _simpleSerialPort.Connect(portName, baudrate);
                AddConnectedPort();
            }
        }
    }
}
