/*
 * Finds, opens and exchanges bytes with a serial port, reporting results and most failures through
 * settable Action callbacks. Scan starts a background polling task that lists OS-specific port
 * names for up to 30 seconds and reports each newly seen name. Connect stops that scan and opens
 * the port with the stored settings; when UseAutoRead is set, it also starts either the
 * DataReceived handler or a background Reader task that feeds OnRead. Failures go through Error,
 * which closes the port for connection-related codes before raising OnError. The scanner and
 * reader tasks and their cancellation sources are guarded by _taskLock, and continuations clear
 * those fields once a run ends.
 */
namespace DormeTix.DotNet.System.IO.Ports
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.ComponentModel;
    using global::System.IO;
    using global::System.IO.Ports;
    using global::System.Text;
    using global::System.Linq;
    using global::System.Runtime.InteropServices;
    using global::System.Text.RegularExpressions;
    using global::System.Threading;
    using global::System.Threading.Tasks;
    using Microsoft.Management.Infrastructure;
    using DormeTix.DotNet.System.Collections;

    public class SimpleSerialPort : ICommunicator
    {
        #region ■■■■■ Variable ■■■■■ ▶
        /// <summary>
        /// Codes delivered to OnError; Error also closes the port for PortNotConnected,
        /// ConnectionFailed and DisconnectionFailed, while codes from PinChanged and ErrorReceived
        /// go straight to OnError and close nothing.
        /// </summary>
        public enum ErrorCode
        {
            Unknown = 0,

            DiscoveryFailed = 1,
            PortAlreadyOpened = 2,
            PortNotConnected = 3,
            ConnectionFailed = 4, // Port Open Failed
            DisconnectionFailed = 5, // Port Close Failed
            InvalidPortName = 6, // Port Empty and Null
            InvalidBaudRate = 7, // Undefined Baudrate
            InvalidData = 8, // Write data buffer Empty and Null

            ReadWriteTimeout = 9,
            WriteOperationFailed = 10,
            ReadOperationFailed = 11,

            BreakConditionDetected = 12,
            HardwareError = 13,
            BufferOverflow = 14,
            ParityError = 15,
            FrameError = 16,
        }

        /// <summary>
        /// Cancellation source and task of the current scan run; Scan sets both together and that
        /// run's continuation clears both together, each under _taskLock.
        /// </summary>
        private CancellationTokenSource _scannerCancellationTokenSource = null;
        private Task _scanner = null;
        /// <summary>
        /// Optional chipset filter read by IsTargetChipset on Windows; null until AddTargetChipset
        /// first runs.
        /// </summary>
        private List<Chipset> _targetChipsets = null;

        /// <summary>
        /// The port created by PortOpen; it can be non-null yet closed after a failed open, until
        /// Error or PortClose disposes it and resets it to null.
        /// </summary>
        private SerialPort _connectedPort = null;
        /// <summary>
        /// Settings read when PortOpen builds a port; the matching properties also push changes to
        /// an existing port. Timeouts are in milliseconds.
        /// </summary>
        private Baudrate _baudrate = Baudrate._115200;
        private int _readTimeout = 500;
        private int _writeTimeout = 500;
        private bool _rtsEnable = false;
        private bool _dtrEnable = false;
        /// <summary>
        /// Background read loop used when UseAutoRead is on and UseEventReader is off; it is
        /// managed the same way as the scanner fields.
        /// </summary>
        private CancellationTokenSource _readerCancellationTokenSource = null;
        private Task _reader = null;
        private readonly object _taskLock = new object(); // 검색/수신 작업 필드 보호

        /// <summary>
        /// Set by Scan while a run is active so the running Scanner restarts its 30-second window
        /// and forgets the names it already reported; Scanner clears it after acting on it.
        /// </summary>
        private bool _scannerResetFlag = false;
        #endregion
        #region ■■■■■ Interface Implementation ■■■■■ ▶
        public Action OnScanStarted { get; set; } = null;
        public Action OnScanStopped { get; set; } = null;
        public Action<string> OnDiscovered { get; set; } = null;
        public Action OnConnect { get; set; } = null; // 연결 시도
        public Action OnConnected { get; set; } = null; // 연결 완료
        public Action<byte[]> OnRead { get; set; } = null;
        public Action OnDisconnect { get; set; } = null; // 연결 해제 시도
        public Action OnDisconnected { get; set; } = null; // 연결 해제 완료
        public Action<ErrorCode> OnError { get; set; } = null;

        /// <summary>
        /// Empty string whenever no port is open, including after a failed open.
        /// </summary>
        public string ConnectedPortName
        {
            get
            {
                if (_connectedPort != null && _connectedPort.IsOpen)
                {
                    return _connectedPort.PortName;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// This property and the setting properties below store the value. Only when the value
        /// changed and a port object exists do they push it to that port at once; otherwise it
        /// takes effect on the next PortOpen.
        /// </summary>
        public Baudrate Baudrate
        {
            get => _baudrate;
            set
            {
                if (Compare.SetStruct(ref _baudrate, value) && _connectedPort != null)
                {
                    _connectedPort.BaudRate = (int)_baudrate;
                }
            }
        }

        public int ReadTimeout
        {
            get => _readTimeout;
            set
            {
                if (Compare.SetStruct(ref _readTimeout, value) && _connectedPort != null)
                {
                    _connectedPort.ReadTimeout = _readTimeout;
                }
            }
        }

        public int WriteTimeout
        {
            get => _writeTimeout;
            set
            {
                if (Compare.SetStruct(ref _writeTimeout, value) && _connectedPort != null)
                {
                    _connectedPort.WriteTimeout = _writeTimeout;
                }
            }
        }

        public bool RtsEnable
        {
            get => _rtsEnable;
            set
            {
                if (Compare.SetStruct(ref _rtsEnable, value) && _connectedPort != null)
                {
                    _connectedPort.RtsEnable = _rtsEnable;
                }
            }
        }

        public bool DtrEnable
        {
            get => _dtrEnable;
            set
            {
                if (Compare.SetStruct(ref _dtrEnable, value) && _connectedPort != null)
                {
                    _connectedPort.DtrEnable = _dtrEnable;
                }
            }
        } // 진행중인 스캔 작업이 있는지 여부

        /// <summary>
        /// True only while a scan task exists and has not finished; it stays true briefly after
        /// StopScan until Scanner observes the cancellation.
        /// </summary>
        public bool IsScanning => _scanner != null && !_scanner.IsCompleted;

        public bool IsConnected => _connectedPort != null && _connectedPort.IsOpen; // Port Open 상태가 확실한지에 대한 여부

        /// <summary>
        /// Callbacks are cleared first, so the shutdown steps that follow raise no events, not even
        /// the PortNotConnected that Disconnect reports when nothing is open.
        /// </summary>
        public void Dispose()
        {
            _targetChipsets?.Clear();

            OnScanStarted = null;
            OnScanStopped = null;
            OnDiscovered = null;
            OnConnect = null;
            OnConnected = null;
            OnDisconnect = null;
            OnDisconnected = null;
            OnRead = null;
            OnError = null;

            StopScan();
            StopReader();

            Disconnect();
        }

        public void Scan()
        {
            lock (_taskLock)
            {
                // 중지 요청된 검색은 끝나가므로 새로 시작한다.
                if (_scanner == null || _scannerCancellationTokenSource.IsCancellationRequested)
                {
                    // Cleared before the new task starts, so a request left from an earlier run
                    // does not reset the new run at once.
                    _scannerResetFlag = false;
                    // Capturing source locally lets the continuation dispose exactly this run's
                    // source and compare it with the field, so a newer scan started after a cancel
                    // is not wiped when the old run finishes.
                    CancellationTokenSource source = _scannerCancellationTokenSource = new CancellationTokenSource();
                    _scanner = Task.Run(() => Scanner(source.Token));
                    _scanner.ContinueWith(t =>
                    {
                        lock (_taskLock)
                        {
                            source.Dispose();
                            if (_scannerCancellationTokenSource == source)
                            {
                                _scannerCancellationTokenSource = null;
                                _scanner = null;
                            }
                        }
                        Log.Show("시리얼 포트 검색이 자연스럽게 종료되어 상태를 정리했습니다.");
                    });
                }
                else
                {
                    // A scan is already active and not cancelled, so no second task starts; the
                    // running Scanner is asked to restart its window and report every present port
                    // again.
                    if (IsScanning)
                    {
                        _scannerResetFlag = true;
                    }
                }
            }
        }

        /// <summary>
        /// Only requests cancellation, and does nothing when no scan source exists; the task and
        /// fields are cleared later by the continuation set up in Scan.
        /// </summary>
        public void StopScan()
        {
            lock (_taskLock)
            {
                _scannerCancellationTokenSource?.Cancel();
            }
        }
        #endregion
        #region ■■■■■ Feature Method Implementation ■■■■■ ▶
        /// <summary>
        /// Runs on a thread-pool thread, so OnScanStarted, OnDiscovered and OnScanStopped are
        /// raised there. Each pass lists the current port names and reports only those not yet seen
        /// in this run; a name that disappears and returns is not reported again. It polls every 50
        /// ms until cancelled or until 30 seconds pass since the start or the last reset, e.g. a
        /// reset at 20 s keeps it running until about 50 s.
        /// </summary>
        private async Task Scanner(CancellationToken token)
        {
            OnScanStarted?.Invoke();

            List<string> discoverPorts = new List<string>();
            DateTime start = DateTime.Now;
            int timeout = 30000; // 30초동안 스캔 작업을 한다.

            try
            {
                while (!token.IsCancellationRequested && (DateTime.Now - start).TotalMilliseconds <= timeout)
                {
                    // The reset was requested by a repeated Scan call: the timer restarts and the
                    // reported names are forgotten, so every port present now is announced again.
                    if (_scannerResetFlag)
                    {
                        start = DateTime.Now;
                        discoverPorts.Clear();

                        _scannerResetFlag = false;
                    }

                    // Any exception here, such as the NotSupportedException from the Linux lookup,
                    // ends the scan with DiscoveryFailed.
                    string[] portNames = GetPortNames();

                    for (int i = 0; i < portNames.Length; i++)
                    {
                        string portName = portNames[i];

                        if (discoverPorts.Contains(portName))
                        {
                            continue;
                        }

                        // 새로 발견되었을 경우
                        discoverPorts.Add(portName);
                        OnDiscovered?.Invoke(portName);
                    }

                    // 폴링 검색관계로 CPU부하를 줄이기 위한 텀을 준다.
                    await Task.Delay(50, token);
                }
            }
            catch (TaskCanceledException) { }
            catch (Exception)
                { Error(ErrorCode.DiscoveryFailed); /* 예외발생 */ }
            finally
                { OnScanStopped?.Invoke(); /* 스캔 끝남 */ }
        }

        /// <summary>
        /// Picks the lookup for the running OS; returns null on any other platform.
        /// </summary>
        private string[] GetPortNames()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return GetPortNamesOnOSX();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return GetPortNamesOnLinux();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return GetPortNamesOnWindows();
            }

            return null;
        }

        /// <summary>
        /// Returns full paths of /dev entries whose names start with cu.usbserial.
        /// </summary>
        private string[] GetPortNamesOnOSX()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return null;

            // Mac OS: /dev에서 cu.usbserial 검색
            var ports = Directory.GetFiles("/dev/", "cu.usbserial*");

            return ports;
        }

        /// <summary>
        /// Chooses the /dev pattern from the ID value in /etc/os-release: ttyAMA* for raspbian, and
        /// ttyUSB* for ubuntu, debian and any other or missing ID. Without that file it throws,
        /// which Scanner reports as DiscoveryFailed.
        /// </summary>
        private string[] GetPortNamesOnLinux()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return null;

            string[] ports = null;

            // Linux 환경 (OS 정보 파일 기반)

            string osInfoPath = "/etc/os-release";
            if (File.Exists(osInfoPath))
            {
                string[] osInfo = File.ReadAllLines(osInfoPath);
                string osID = GetValue(osInfo, "ID");

                if (osID == "ubuntu")
                {
                    ports = Directory.GetFiles("/dev/", "ttyUSB*");
                }
                else if (osID == "debian")
                {
                    ports = Directory.GetFiles("/dev/", "ttyUSB*");
                }
                else if (osID == "raspbian")
                {
                    ports = Directory.GetFiles("/dev/", "ttyAMA*");
                }

                return ports ?? Directory.GetFiles("/dev/", "ttyUSB*");
            }
            else
            {
                throw new NotSupportedException("Unsupported Linux distribution.");
            }
        }

        /// <summary>
        /// Queries WMI for every Plug and Play device and keeps each one whose ClassGuid equals a
        /// fixed device class, whose PnpDeviceID starts with USB and which passes IsTargetChipset.
        /// For each device kept, it returns the COM name found in its Caption. If the query throws,
        /// it falls back to the system port list minus COM1 and COM2.
        /// </summary>
        private string[] GetPortNamesOnWindows()
        {
            // Windows 환경 (관리 객체 기반)
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    List<string> result = new List<string>();
                    // CimSession.Create(null) opens a session on the local computer, and the using
                    // block closes it even when the loop throws.
                    using (CimSession session = CimSession.Create(null))
                    {
                        string query = "SELECT * FROM Win32_PnPEntity"; // 모든 Pnp 장치를 쿼리
                        var instances = session.QueryInstances("root\\cimv2", "WQL", query);

                        foreach (var instance in instances)
                        {
                            // Serial Port인지 필터링
                            string classGuid = instance.CimInstanceProperties["ClassGuid"]?.Value?.ToString();
                            if (string.IsNullOrEmpty(classGuid) ||
                                !classGuid.ToUpper().Equals("{4D36E978-E325-11CE-BFC1-08002BE10318}", StringComparison.CurrentCultureIgnoreCase))
                                continue;

                            // USB CDC 장치인지 필터링 (Pnp장치 식별 ID가 USB로 시작하는지를 검사)
                            string pnpDeviceID = instance.CimInstanceProperties["PnpDeviceID"]?.Value?.ToString();
                            string manufacturer = instance.CimInstanceProperties["Manufacturer"]?.Value?.ToString();
                            string caption = instance.CimInstanceProperties["Caption"]?.Value?.ToString();
                            // Devices without a USB device ID, or rejected by the chipset filter,
                            // are skipped before their caption is parsed.
                            if (string.IsNullOrEmpty(pnpDeviceID) || !pnpDeviceID.StartsWith("USB") || !IsTargetChipset(caption, manufacturer))
                                continue;

                            // A matching device whose Caption holds no COM name is still logged
                            // but not added.
                            string portName = ExtractCOMPort(caption);
                            if (!string.IsNullOrEmpty(portName))
                            {
                                result.Add(portName);
                            }

                            Log.Show("--------------------------------------------------------------------------");
                            Log.Show("PnpDeviceID  :", pnpDeviceID);
                            Log.Show("Manufacturer :", manufacturer);
                            Log.Show("Caption      :", caption);
                            Log.Show("PortName     :", portName);
                        }
                    }

                    return result.ToArray();
                }
                catch (Exception ex)
                {
                    Log.Show("시리얼 포트를 필터링하는 과정에서 오류가 발생:", ex.Message);
                }

                // CimSession을 이용한 필터링이 실패할 경우 COM1, COM2을 제외한 결과를 반환한다.
                string[] ports = global::System.IO.Ports.SerialPort.GetPortNames();
                List<string> tempList = new List<string>();

                foreach (var item in ports)
                {
                    if (!item.Equals("COM1", StringComparison.OrdinalIgnoreCase) &&
                        !item.Equals("COM2", StringComparison.OrdinalIgnoreCase))
                    {
                        tempList.Add(item);
                    }
                }

                return tempList.ToArray();
            }

            return null;
        }

        /// <summary>
        /// Registers a chipset for the Windows filter, creating the list on first use and ignoring
        /// duplicates.
        /// </summary>
        public void AddTargetChipset(Chipset chipset)
        {
            if (_targetChipsets == null)
            {
                _targetChipsets = new List<Chipset>();
            }

            if (!_targetChipsets.Contains(chipset))
            {
                _targetChipsets.Add(chipset);
            }
        }

        /// <summary>
        /// Removes a chipset from the filter used by IsTargetChipset.
        /// </summary>
        public void RemoveTargetChipset(Chipset chipset)
        {
            if (!_targetChipsets.IsNullOrEmpty())
            {
                _targetChipsets.Remove(chipset);
            }
        }

        /// <summary>
        /// The first registered chipset whose ToString() text appears in the caption decides the
        /// result. CP210x also needs the manufacturer to be exactly Silicon Labs, CH340 needs
        /// exactly wch.cn, and PL2303 and MAX232 need nothing more. E.g. with CP210x registered, a
        /// caption containing CP210x from another manufacturer is rejected even if a later chipset
        /// would match. A null caption, or a caption matching no name, is rejected.
        /// </summary>
        private bool IsTargetChipset(string caption, string manufacturer)
        {
            // 등록된 칩셋이 없을경우 신경쓰지 않고 찾는다.
            if (_targetChipsets.IsNullOrEmpty())
            {
                return true;
            }

            foreach (Chipset chipset in _targetChipsets)
            {
                bool contains = caption != null && caption.Contains(chipset.ToString());
                if (!contains)
                    continue;

                switch (chipset)
                {
                    case Chipset.CP210x:
                        return "Silicon Labs".Equals(manufacturer);
                    case Chipset.CH340:
                        return "wch.cn".Equals(manufacturer);
                    case Chipset.PL2303:
                    case Chipset.MAX232:
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the currently stored Baudrate.
        /// </summary>
        public void Connect(string portName)
        {
            Connect(portName, _baudrate);
        }

        /// <summary>
        /// Stops any scan first, then rejects an empty name or an already open port without
        /// touching the open one. The baud rate is stored before OnConnect, so handlers can still
        /// change Baudrate, timeouts or line settings, which PortOpen reads afterwards. Success is
        /// confirmed through IsConnected, not only through PortOpen's result.
        /// </summary>
        public void Connect(string portName, Baudrate baudrate)
        {
            StopScan();

            if (string.IsNullOrEmpty(portName))
            {
                Error(ErrorCode.InvalidPortName);

                return;
            }

            if (IsConnected)
            {
                // PortAlreadyOpened is not one of the codes that make Error close the port, so the
                // existing connection stays open.
                Error(ErrorCode.PortAlreadyOpened);

                return;
            }

            Compare.SetStruct(ref _baudrate, baudrate);
            OnConnect?.Invoke();

            // OnConnect에서 설정된 baudrate값을 이용해서 연결을 시도
            if (PortOpen(portName) && IsConnected)
            {
                OnConnected?.Invoke();
            }
            else
            {
                // For this code Error closes and disposes the half-created port, leaving
                // _connectedPort null.
                Error(ErrorCode.ConnectionFailed);
            }
        }

        /// <summary>
        /// A non-positive rate falls back to 115200, e.g. 0 becomes 115200. Any other number must
        /// equal a defined Baudrate value, or InvalidBaudRate is raised and nothing is opened. This
        /// check runs before StopScan, so a rejected rate leaves a scan running.
        /// </summary>
        public void Connect(string portName, int baudrate = 115200)
        {
            if (!(baudrate > 0))
            {
                baudrate = 115200;
            }

            if (!Enum.IsDefined(typeof(Baudrate), baudrate))
            {
                Error(ErrorCode.InvalidBaudRate);

                return;
            }

            Connect(portName, (Baudrate)baudrate);
        }

        /// <summary>
        /// Builds an 8-data-bit, no-parity, one-stop-bit port with no handshake from the stored
        /// settings, opens it, and discards stale buffered bytes before hooking events. Any
        /// exception after construction returns false with _connectedPort still assigned, which the
        /// caller's ConnectionFailed path then disposes. With UseAutoRead on, it also sets
        /// RtsEnable to true through the property, which updates both the stored value and the open
        /// port, so later opens keep RTS enabled.
        /// </summary>
        private bool PortOpen(string portName)
        {
            _connectedPort = new SerialPort(
                portName,
                (int)_baudrate,
                Parity.None,
                8,
                StopBits.One)
            {
                Handshake = Handshake.None,
                DtrEnable = _dtrEnable,
                RtsEnable = _rtsEnable,
                ReadTimeout = _readTimeout,
                WriteTimeout = _writeTimeout,
            };

            try
            {
                _connectedPort.Open();
                _connectedPort.DiscardInBuffer();
                _connectedPort.DiscardOutBuffer();
                _connectedPort.PinChanged += PinChanged;
                _connectedPort.ErrorReceived += ErrorReceived;

                // PortClose decides what to undo from UseAutoRead and UseEventReader as they are
                // at close time, so keep both unchanged while a port is open.
                if (UseAutoRead)
                {
                    if (UseEventReader)
                        _connectedPort.DataReceived += DataReceived;
                    else
                        StartReader();

                    RtsEnable = true;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reports PortNotConnected when no open port exists, and Error then disposes any closed
        /// leftover port. OnDisconnect is raised before closing and OnDisconnected only once the
        /// port is gone. A failed close raises DisconnectionFailed, whose Error path runs PortClose
        /// again on the already nulled field, and that call simply returns true.
        /// </summary>
        public void Disconnect()
        {
            if (_connectedPort == null || !IsConnected)
            {
                Error(ErrorCode.PortNotConnected);

                return;
            }

            OnDisconnect?.Invoke();

            if (PortClose() && !IsConnected)
            {
                OnDisconnected?.Invoke();
            }
            else
            {
                Error(ErrorCode.DisconnectionFailed);
            }
        }

        /// <summary>
        /// Undoes what PortOpen attached; for a polling reader it only requests cancellation, so
        /// the Reader may make one more pass. It then closes the port if open, disposes it and
        /// nulls the field, returning true even when there was nothing to close. An IOException
        /// still nulls the field but returns false; any other exception reaches the caller.
        /// </summary>
        private bool PortClose()
        {
            if (_connectedPort != null)
            {
                if (UseAutoRead)
                {
                    if (UseEventReader)
                        _connectedPort.DataReceived -= DataReceived;
                    else
                        StopReader();
                }

                _connectedPort.PinChanged -= PinChanged;
                _connectedPort.ErrorReceived -= ErrorReceived;
            }

            try
            {
                if (IsConnected)
                {
                    _connectedPort?.Close();
                }
                _connectedPort?.Dispose();

                _connectedPort = null;

                return true;
            }
            catch (IOException)
            {
                _connectedPort = null;

                return false;
            }
        }

        /// <summary>
        /// Raised by SerialPort on its own event thread; OnRead can receive null when nothing is
        /// buffered by the time Read runs.
        /// </summary>
        private void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // 일부만 수신된 데이터가 읽혀질 수도 있다.
            OnRead?.Invoke(Read());
        }

        /// <summary>
        /// Every pin change is reported as an error: carrier, CTS, DSR and ring changes map to
        /// HardwareError, and a break maps to BreakConditionDetected. It calls OnError directly, so
        /// the port stays open.
        /// </summary>
        private void PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            ErrorCode errorCode = ErrorCode.Unknown;

            switch (e.EventType)
            {
                case SerialPinChange.CDChanged:
                case SerialPinChange.CtsChanged:
                case SerialPinChange.DsrChanged:
                case SerialPinChange.Ring:
                    errorCode = ErrorCode.HardwareError;
                    break;
                case SerialPinChange.Break:
                    errorCode = ErrorCode.BreakConditionDetected;
                    break;
            }

            OnError?.Invoke(errorCode);
        }

        /// <summary>
        /// Maps receive overflow, overrun and transmit-full to BufferOverflow, parity to
        /// ParityError and framing to FrameError; like PinChanged it bypasses Error and leaves the
        /// port open.
        /// </summary>
        private void ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            ErrorCode errorCode = ErrorCode.Unknown;

            switch (e.EventType)
            {
                case SerialError.RXOver:
                case SerialError.Overrun:
                case SerialError.TXFull:
                    errorCode = ErrorCode.BufferOverflow;
                    break;
                case SerialError.RXParity:
                    errorCode = ErrorCode.ParityError;
                    break;
                case SerialError.Frame:
                    errorCode = ErrorCode.FrameError;
                    break;
            }

            OnError?.Invoke(errorCode);
        }

        /// <summary>
        /// Failure path for the codes this class raises itself; the three connection-related codes
        /// close and dispose the port before OnError runs, so handlers already see IsConnected as
        /// false.
        /// </summary>
        private void Error(ErrorCode errorCode)
        {
            switch (errorCode)
            {
                // 이 경우 포트를 닫는다.
                case ErrorCode.PortNotConnected:
                case ErrorCode.ConnectionFailed:
                case ErrorCode.DisconnectionFailed:
                    PortClose();
                    break;

                default:
                    break;
            }

            OnError?.Invoke(errorCode);
        }

        /// <summary>
        /// Writing while closed raises PortNotConnected, which also disposes any leftover port. Any
        /// exception from the write, including a write timeout, becomes WriteOperationFailed.
        /// </summary>
        public void Write(byte[] bytes)
        {
            // 전송할 데이터 버퍼가 비어있는경우는 동작을 수행하지 않는다.
            if (bytes.IsNullOrEmpty())
            {
                Error(ErrorCode.InvalidData);

                return;
            }

            try
            {
                if (IsConnected)
                    _connectedPort.Write(bytes, 0, bytes.Length);
                else
                    Error(ErrorCode.PortNotConnected);
            }
            catch (Exception)
            {
                Error(ErrorCode.WriteOperationFailed);
            }
        }

        /// <summary>
        /// Returns every byte buffered at the moment of the call, without waiting. It returns null
        /// when not connected, when nothing is buffered, or after a failure reported through Error.
        /// A call to Read() with no arguments binds to this overload rather than to Read(int) with
        /// its default.
        /// </summary>
        public byte[] Read()
        {
            if (!IsConnected) return null;

            try
            {
                int length = _connectedPort.BytesToRead;

                if (length == 0)
                    return null;

                byte[] received = new byte[length];
                _connectedPort.Read(received, 0, length);

                return received;
            }
            catch (TimeoutException)
            {
                Error(ErrorCode.ReadWriteTimeout);
            }
            catch (Exception)
            {
                Error(ErrorCode.ReadOperationFailed);
            }

            return null;
        }

        /// <summary>
        /// Blocks until exactly length bytes arrive, and each SerialPort.Read returns whatever is
        /// available, e.g. for length 4 a first read of 3 bytes is followed by a request for 1 byte
        /// at offset 3. A length of 0 or less falls back to the non-blocking Read(). Once reading
        /// starts, the array returned has length elements. After a timeout, a failure or a dropped
        /// connection, the unfilled tail stays zero and no count of real bytes is returned.
        /// </summary>
        public byte[] Read(int length = 1)
        {
            if (length <= 0)
                return Read();

            if (!IsConnected) return null;

            // 정확히 length만큼 확보
            byte[] buffer = new byte[length];
            int totalRead = 0;

            try
            {
                while (IsConnected && totalRead < length)
                {
                    // 남은 데이터 수만큼 계속 읽기
                    // 데이터가 없으면 _connectedPort.ReadTimeout 시간만큼 대기함
                    totalRead += _connectedPort.Read(buffer, totalRead, length - totalRead);
                }

                return buffer;
            }
            catch (TimeoutException)
            {
                // 타임아웃 발생 시 일부만 채워진 버퍼가 반환된다.
                Error(ErrorCode.ReadWriteTimeout);
            }
            catch (Exception)
            {
                Error(ErrorCode.ReadOperationFailed);
            }

            return buffer;
        }

        /// <summary>
        /// Returns a one-element array, waiting up to ReadTimeout for the byte; it returns null
        /// only if no port is open.
        /// </summary>
        public byte[] ReadByte()
        {
            return Read(1);
        }

        /// <summary>
        /// Decodes whatever Read() returns, so an empty buffer yields an empty string;
        /// Encoding.Default is used when no encoding is given.
        /// </summary>
        public string ReadToString(Encoding encoding = null)
        {
            return encoding == null
                ? Encoding.Default.GetString(Read() ?? Array.Empty<byte>())
                : encoding.GetString(Read() ?? Array.Empty<byte>());
        }

        /// <summary>
        /// UseAutoRead makes PortOpen start automatic delivery to OnRead, and UseEventReader picks
        /// the DataReceived event over the polling Reader. AutoReadInterval is the Reader's pause
        /// in milliseconds between polls; 0 or less makes it poll without pausing.
        /// </summary>
        public bool UseAutoRead { get; set; } = true;
        public int AutoReadInterval { get; set; } = 1; // 1ms
        public bool UseEventReader { get; set; } = false;

        /// <summary>
        /// Same lifecycle as Scan: a new task starts only when none exists or the previous one was
        /// cancelled, and its continuation clears the fields only if they still refer to this run.
        /// A second start while a reader is active only logs.
        /// </summary>
        private void StartReader()
        {
            lock (_taskLock)
            {
                // 중지 요청된 수신 작업은 끝나가므로 새로 시작한다.
                if (_reader == null || _readerCancellationTokenSource.IsCancellationRequested)
                {
                    CancellationTokenSource source = _readerCancellationTokenSource = new CancellationTokenSource();
                    _reader = Task.Run(() => Reader(source.Token));
                    _reader.ContinueWith(t =>
                    {
                        lock (_taskLock)
                        {
                            source.Dispose();
                            if (_readerCancellationTokenSource == source)
                            {
                                _readerCancellationTokenSource = null;
                                _reader = null;
                            }
                        }
                        Log.Show("데이터 수신 작업(Reader)이 자연스럽게 종료되어 상태를 정리했습니다.");
                    });
                }
                else
                {
                    Log.Show("이미 데이터 수신 작업(Reader)이 실행 중입니다.");
                }
            }
        }

        /// <summary>
        /// Only requests cancellation; the continuation from StartReader clears the fields.
        /// </summary>
        private void StopReader()
        {
            lock (_taskLock)
            {
                _readerCancellationTokenSource?.Cancel();
            }
        }

        /// <summary>
        /// Polls Read() until cancelled and passes non-empty chunks to OnRead on a thread-pool
        /// thread. When it finds the port closed, it raises PortNotConnected, which also disposes
        /// the port, and ends the loop. Read() handles its own timeouts and failures through Error,
        /// so the loop keeps polling after them.
        /// </summary>
        private async Task Reader(CancellationToken token)
        {
            byte[] bytes = null;

            try
            {
                while (!token.IsCancellationRequested)
                {
                    // 1. 연결 상태 확인
                    if (!IsConnected)
                    {
                        Error(ErrorCode.PortNotConnected);
                        break;
                    }

                    // 2. 데이터 읽기 (Busy Wait 버전)
                    bytes = Read();

                    // 2. 수신 데이터가 있으면 이벤트 발생
                    if (!bytes.IsNullOrEmpty())
                    {
                        OnRead?.Invoke(bytes);
                    }

                    // 3. CPU/IO 싸움 방지를 위한 짧은 대기
                    if(AutoReadInterval > 0)
                        await Task.Delay(AutoReadInterval, token);
                }
            }
            catch (TaskCanceledException) { /* Task 캔슬 */ }
            catch (TimeoutException) // 데이터가 없어서 타임아웃 뜰 때 (보통은 정상)
            {
                // 데이터가 타임아웃날때까지 inBuffer에 쌓이므로 데이터만 예외 처리하면 됨.
                Error(ErrorCode.ReadWriteTimeout);

                if (!bytes.IsNullOrEmpty())
                {
                    OnRead?.Invoke(bytes);
                }
            }
            catch(Exception) // 포트 뽑힘 등 에러
                { Error(ErrorCode.ReadOperationFailed); }
        }

        /// <summary>
        /// Returns the value of the first line that starts with key=, with surrounding double
        /// quotes trimmed; e.g. key ID and line ID="raspbian" give raspbian, while a VERSION_ID
        /// line does not match. A matching line whose value also contains = splits into more than
        /// two parts and is skipped. Returns null when nothing matches.
        /// </summary>
        internal static string GetValue(string[] osInfo, string key)
        {
            foreach (var line in osInfo)
            {
                if (!line.StartsWith(key + "=")) continue;

                string[] parts = line.Split('=');
                if (parts.Length == 2)
                {
                    return parts[1].Trim('"'); // Remove quotes
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first COM followed by digits in the caption, matched case-insensitively and
        /// returned as written, e.g. USB Serial Device (COM5) gives COM5; returns null for an empty
        /// caption or no match.
        /// </summary>
        internal static string ExtractCOMPort(string caption)
        {
            if (string.IsNullOrEmpty(caption)) return null;

            string pattern = @"COM\d+";
            Match match = Regex.Match(caption, pattern, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return match.Value;
            }

            return null;
        }

        /// <summary>
        /// Both discard methods do nothing when no port is open.
        /// </summary>
        public void DiscardOutBuffer()
        {
            if(IsConnected)
                _connectedPort.DiscardOutBuffer();
        }

        public void DiscardInBuffer()
        {
            if (IsConnected)
                _connectedPort.DiscardInBuffer();
        }
        #endregion
    }
}
