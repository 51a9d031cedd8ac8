/*
 * Bridges a websocket JSON-RPC session to a serial port. Discovery polls Windows device management
 * for serial-class devices whose manufacturer matches one of three strings, and reports each new
 * port name as a "discovered" notification. "connect" opens the chosen port and starts a receiver
 * thread that forwards incoming bytes as base64 "received" notifications, and "send" writes
 * decoded bytes out. Open ports are recorded in two static dictionaries shared by all sessions, so
 * a port held by one session is hidden from other sessions' discovery. Failures are reported as
 * "error" notifications rather than through the call's reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Fleck;
using scratch_link;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Management;
using System.IO.Ports;

namespace Garvoro
{
    class USBSession : Session
    {
        public const string MANUFACTURER_SILICON_LABS = "Silicon Labs";
        public const string MANUFACTURER_SILICON_LABORATORIES = "Silicon Laboratories";
        public const string MANUFACTURER_WCH = "wch.cn";

        /// <summary>
        /// Shared by every session and keyed by port name; both dictionaries are changed together
        /// under a lock on ConnectedPorts, which discovery also checks to skip ports already open.
        /// </summary>
        public static Dictionary<string, SerialPort> ConnectedPorts { get; } = new Dictionary<string, SerialPort>();
        public static Dictionary<string, USBSession> ConnectedPortSession { get; } = new Dictionary<string, USBSession>();

        private SerialPort _connectedPort;
        private Thread _discoverThread;
        private Thread _receiverThread;

        /// <summary>
        /// Port names already announced in the current discovery run, so each is reported once;
        /// cleared when a new discovery starts.
        /// </summary>
        private readonly List<string> _ports = new List<string>();
        /// <summary>
        /// Loop condition for PortDiscover; set false by StopDiscover to end a scan early.
        /// </summary>
        private bool _isScanning = false;

        internal USBSession(IWebSocketConnection webSocket)
            : base(webSocket, 4096, 1024 * 1024)
		{

		}


        /// <summary>
        /// Stops any scan and closes the port before base disposal; Close sends a "disconnected"
        /// notification if a port was open.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            this.StopDiscover();
            this.Close();

            base.Dispose(disposing);
        }
        /// <summary>
        /// Each handled method replies with a null result once its work is done, whether or not it
        /// succeeded; failures surface only as separate "error" notifications. Unrecognised methods
        /// fall through to the base session.
        /// </summary>
        protected override async Task DidReceiveCall(string method, JObject parameters, Func<JToken, JsonRpcException, Task> completion)
        {
            switch (method)
            {
                case "discover":
                    {
                        this.Discover(parameters);
                        await completion(null, null);
                        break;
                    }
                case "stopDiscover":
                    {
                        this.StopDiscover();
                        await completion(null, null);
                        break;
                    }
                case "connect":
                    {
                        // Discovery is halted before opening, so the scan thread stops announcing
                        // ports while a connection is made.
                        this.StopDiscover();
                        Open(parameters);
                        await completion(null, null);
                        break;
                    }
                case "disconnect":
                    {
                        Close();
                        await completion(null, null);
                        break;
                    }
                case "send":
                    {
                        Send(parameters);
                        await completion(null, null);
                        break;
                    }
                case "read":
                    {
                        Read();
                        await completion(null, null);
                        break;
                    }
                default:
                    await base.DidReceiveCall(method, parameters, completion);
                    break;
            }
        }

        private void Discover(JObject parameters)
        {
            this.StopDiscover();
            // Clearing the announced list lets ports found in an earlier scan be reported again.
            _ports.Clear();

            this._discoverThread = new Thread(this.PortDiscover);
            this._discoverThread.Start();
        }

        public void StopDiscover()
        {
            try
            {
                this._isScanning = false;
                if (this._discoverThread != null)
                {
                    // Waits at most 100 ms for the scan thread, which sees the cleared flag at its
                    // next loop check.
                    this._discoverThread.Join(100);
                    this._discoverThread = null;
                }
            }
            catch (Exception)
            {
            }
        }

        public void PortDiscover()
        {
            _isScanning = true;

            DateTime now = DateTime.Now;
            // 15000 ms, so one scan lasts 15 seconds unless stopped earlier.
            TimeSpan ts = new TimeSpan(0, 0, 0, 0, 15000);
            DateTime timeout = now.Add(ts);
            while (_isScanning && timeout >= now)
            {
                try
                {
                    // Queries the system on every pass; an empty result waits 300 ms before
                    // polling again.
                    String[] found = USBSession.GetPortNames();
                    if (found == null || found.Length == 0)
                    {
                        Thread.Sleep(300);
                        now = DateTime.Now;
                        continue;
                    }

                    foreach (String newPort in found)
                    {
                        // Skips ports already announced in this scan and, under the shared lock,
                        // ports already opened by any session.
                        if (_ports.Contains(newPort)) continue;
                        lock (ConnectedPorts)
                        {
                            if (ConnectedPorts.ContainsKey(newPort)) continue;
                        }

                        _ports.Add(newPort);

                        JObject param = new JObject(
                            new JProperty("name", new JValue(newPort)),
                            new JProperty("peripheralId", new JValue(newPort))
                        );
                        SendRemoteRequest("discovered", param);
                        // Only one new port is announced per pass, and the rest follow on later
                        // passes about 100 ms apart; with COM3 and COM4 both new, COM3 is sent now
                        // and COM4 on the next pass.
                        break;
                    }

                    Thread.Sleep(100);
                    now = DateTime.Now;
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Builds a de-duplicated list of port names. A device qualifies when its class GUID
        /// matches the fixed value below and its manufacturer contains one of the three constants;
        /// its port name is then read from that device's registry Device Parameters key.
        /// </summary>
        public static String[] GetPortNames()
        {
            List<String> outPorts = new List<String>();
            ManagementClass pnpEntityClass = new ManagementClass("Win32_PnPEntity");
            foreach (ManagementObject mo in pnpEntityClass.GetInstances())
            {
                object hclass = mo.GetPropertyValue("ClassGuid");
                // Upper-casing makes the comparison independent of the GUID's letter case.
                if (hclass == null || hclass.ToString().ToUpper() != "{4D36E978-E325-11CE-BFC1-08002BE10318}")
                    continue;
                // A missing manufacturer becomes an empty string, which matches none of the
                // constants.
                String MFG = mo.GetPropertyValue("Manufacturer")?.ToString() ?? "";
                if
                (
                    (MFG.Contains(USBSession.MANUFACTURER_SILICON_LABS) == false) &&
                    (MFG.Contains(USBSession.MANUFACTURER_SILICON_LABORATORIES) == false) &&
                    (MFG.Contains(USBSession.MANUFACTURER_WCH) == false)
                )
                    continue;
                String deviceId = mo.GetPropertyValue("PnpDeviceID").ToString();
                String strRegistryPath = String.Format("HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Enum\\{0}\\Device Parameters", deviceId);
                // GetValue returns the supplied default when the value is absent and null when the
                // key is absent; only null is filtered out here.
                String port = Microsoft.Win32.Registry.GetValue(strRegistryPath, "PortName", "")?.ToString();
                if (port != null && !outPorts.Contains(port))
                {
                    outPorts.Add(port);
                }
            }

            return outPorts.ToArray();
        }

        private void Open(JObject parameters)
        {
            // A port already open on this session makes connect a no-op, so a second connect does
            // not replace it.
            if (this._connectedPort != null && this._connectedPort.IsOpen) return;

            try
            {
                String portName = parameters["peripheralId"].ToObject<string>();
                // Names without "COM", such as an empty string, are rejected silently with no
                // error notification.
                if (string.IsNullOrEmpty(portName) || portName.Contains("COM") == false) return;
                // baudrate arrives as a string: "9600" gives 9600, while a missing key or a value
                // of 0 or less gives 115200. An unparsable value throws into the catch below,
                // which reports FAILED_CONNECT.
                int baudrate = parameters.ContainsKey("baudrate") ? int.Parse(parameters["baudrate"].ToObject<string>()) : 115200;
                if (baudrate <= 0) baudrate = 115200;  

                Open(portName, baudrate);

            }
            catch (Exception)
            {
                JObject param = new JObject(
                    new JProperty("message", ErrorCode.FAILED_CONNECT.ToString())
                );
                SendRemoteRequest("error", param);
            }
        }

        /// <summary>
        /// Opens the port at 8 data bits, no parity, one stop bit and no handshake, with DTR and
        /// RTS raised and 50 ms read and write timeouts. Handlers, the receiver thread, shared
        /// registration and the "connected" notice all follow a successful open, so a failed open
        /// leaves no registration.
        /// </summary>
        public void Open(String portName, int baudrate = 115200)
        {
            try
            {
                this._connectedPort = new SerialPort(portName, baudrate, Parity.None, 8, StopBits.One)
                {
                    Handshake = Handshake.None,
                    DtrEnable = true,
                    RtsEnable = true,
                    ReadTimeout = 50,
                    WriteTimeout = 50
                };
                this._connectedPort.Open(); //this line will raise IOException, if the port is being used by another program
                this._connectedPort.PinChanged += new SerialPinChangedEventHandler(PinChanged);
                this._connectedPort.ErrorReceived += new SerialErrorReceivedEventHandler(Error);

                this.StartReceiver();

                this.AddConnectedPort(this._connectedPort);

                JObject param = new JObject(
                    new JProperty("peripheralId", portName), 
                    new JProperty("baudrate", baudrate.ToString())
                );
                SendRemoteRequest("connected", param);
            }
            catch (Exception)
            {
                // Releases a port that opened but failed in a later step, and clears the field so
                // the session can try again.
                if (this._connectedPort != null && this._connectedPort.IsOpen)
                {
                    this._connectedPort.Close();
                }
                this._connectedPort = null;

                JObject param = new JObject(
                    new JProperty("message", ErrorCode.FAILED_CONNECT.ToString())
                );
                SendRemoteRequest("error", param);
            }
        }

        /// <summary>
        /// The field is nulled before StopReceiver so the receiver loop, which tests that field,
        /// exits. Pass sendMessage false when an error has already been reported, as the receiver
        /// does.
        /// </summary>
        public void Close(bool sendMessage = true)
        {
            if (this._connectedPort == null) return;

            if (this._connectedPort.IsOpen)
            {
                // Handlers are removed before closing, matching the subscriptions made in Open.
                this._connectedPort.PinChanged -= new SerialPinChangedEventHandler(this.PinChanged);
                this._connectedPort.ErrorReceived -= new SerialErrorReceivedEventHandler(this.Error);
                this._connectedPort.Close();
            }

            this.RemoveConnectedPort(this._connectedPort);
            this._connectedPort = null;

            this.StopReceiver();

            if (sendMessage)
            {
                SendRemoteRequest("disconnected");
            }
        }

        /// <summary>
        /// Ignores ports that are not open. If the name is already registered, the older port is
        /// closed and both tables are pointed at this session, so another session's connection to
        /// the same name is taken over.
        /// </summary>
        private void AddConnectedPort(SerialPort port)
        {
            if (port == null || false == port.IsOpen) return;

            string portName = port.PortName;
            lock (ConnectedPorts)
            {
                if (ConnectedPorts.ContainsKey(portName))
                {
                    if (ConnectedPorts[portName] != null)
                    {
                        ConnectedPorts[portName].Close();
                    }
                    ConnectedPorts[portName] = port;
                    ConnectedPortSession[portName] = this;
                } else
                {
                    ConnectedPorts.Add(portName, port);
                    ConnectedPortSession.Add(portName, this);
                }
            }
        }

        /// <summary>
        /// Removes by port name under the shared lock; an unregistered name is ignored.
        /// </summary>
        private void RemoveConnectedPort(SerialPort port)
        {
            if (port == null) return;
            string portName = port.PortName;
            lock (ConnectedPorts)
            {
                if (ConnectedPorts.ContainsKey(portName))
                {
                    ConnectedPorts.Remove(portName);
                    ConnectedPortSession.Remove(portName);
                }
            }
        }

        private void Send(JObject parameters)
        {
            if (this._connectedPort == null) return;
            try
            {
                // A null or empty decoded payload writes nothing and sends no error.
                byte[] buffer = EncodingHelpers.DecodeBuffer(parameters);
                if (buffer != null && buffer.Length > 0)
                {
                    // A write that exceeds the 50 ms write timeout or fails otherwise is reported
                    // as FAILED_SEND_DATA.
                    this._connectedPort.Write(buffer, 0, buffer.Length);
                }
            }
            catch (Exception)
            {
                JObject param = new JObject(
                    new JProperty("message", ErrorCode.FAILED_SEND_DATA.ToString())
                );
                SendRemoteRequest("error", param);
            }
        }

        /// <summary>
        /// Reads a single byte synchronously and forwards it as base64; a read that times out after
        /// 50 ms with nothing available is ignored.
        /// </summary>
        protected void Read()
        {
            try
            {
                int b = this._connectedPort.ReadByte();
                // ReadByte returns -1 when the stream has ended, and nothing is sent then.
                if (b < 0) return;

                JObject param = new JObject();
				EncodingHelpers.EncodeBuffer(new byte[] { (byte)b }, "base64", param);
				SendRemoteRequest("received", param);
			}
            catch (TimeoutException)
            {
            }
        }

        private void StartReceiver()
        {
            // Any previous receiver is stopped first, so only one thread reads the port per
            // session.
            this.StopReceiver();
            this._receiverThread = new Thread(this.Receiver);
            this._receiverThread.Start();
        }

        public void StopReceiver()
        {
            if (this._receiverThread != null)
            {
                try
                {
                    // Waits up to 100 ms; the thread exits on its own once the port field is null
                    // or the port is closed.
                    this._receiverThread.Join(100);
                    this._receiverThread = null;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Runs until the port is closed or cleared, reading whatever bytes are buffered and
        /// forwarding each batch as one base64 "received" notification.
        /// </summary>
        private void Receiver()
        {
			while (_connectedPort != null && _connectedPort.IsOpen)
			{
				try
				{
					int bytes_to_read = _connectedPort.BytesToRead;
					// With nothing buffered, the loop re-checks immediately without sleeping.
					if (bytes_to_read <= 0)
					{
						continue;
					}

					byte[] buffer = new byte[bytes_to_read];
					// The buffer is sized to the count read just before, so one read takes
					// everything buffered at that moment.
					_connectedPort.Read(buffer, 0, buffer.Length);

					JObject param = new JObject();
					EncodingHelpers.EncodeBuffer(buffer, "base64", param);
					SendRemoteRequest("received", param);

				}
				catch (Exception e)
				{
					// These exceptions mean the port can no longer be used, so the loss is
					// reported and the port closed without a "disconnected" notice. Other
					// exceptions are ignored and reading continues.
					if (e is UnauthorizedAccessException || e is InvalidOperationException)
					{
						JObject param = new JObject(
							new JProperty("message", ErrorCode.PERIPHERAL_CONNECTION_LOST.ToString())
						);
						SendRemoteRequest("error", param);
						Close(sendMessage: false);
						break;
                    }
				}
			}
		}

		/// <summary>
		/// Attached in Open and detached in Close; takes no action.
		/// </summary>
		private void PinChanged(Object sender, SerialPinChangedEventArgs e)
		{
		}

		private void Error(Object sender, SerialErrorReceivedEventArgs e)
		{
		}
	}
}
