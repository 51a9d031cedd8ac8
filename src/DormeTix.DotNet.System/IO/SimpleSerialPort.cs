/*
 * Discovers serial ports, opens one at a time, and passes received bytes to callers through
 * Action-typed callback properties. StartScan runs Scanner as a background task that polls
 * GetPortNames every 30 ms for up to 10 seconds and reports each newly seen name once through
 * OnDiscover. On Windows, the names come from WMI Plug and Play entities filtered by a fixed class
 * GUID, a USB device ID and an optional chipset list. Connect stops scanning and opens the port
 * with 8 data bits, no parity and one stop bit. Received data then arrives through the port's
 * DataReceived event or a polling Reader task, chosen by UseAutoRead and UseEventReader when the
 * port opens. The flags _isScanning, _scannerResetFlag and _isReading are plain fields shared
 * between the caller's thread and these tasks.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

using Stopwatch = System.Diagnostics.Stopwatch;
using Enumerable = System.Linq.Enumerable;
using DormeTix.DotNet.System.Collections;
using DormeTix.DotNet.System.IO.Ports;
using System.Management;
using System.Linq;
using System.Threading.Tasks;

namespace DormeTix.DotNet.System.IO
{
    /// <summary>
    /// Holds at most one SerialPort in _connectedPort; most members check IsConnected before
    /// touching it.
    /// </summary>
    public class SimpleSerialPort
    {
        #region Event Method
        /// <summary>
        /// Callbacks run on whichever thread raises them: OnDiscover and OnStopScan on the scanner
        /// task, OnRead on the reader task or the port's event thread.
        /// </summary>
        public Action<string> OnDiscover { get; set; }
        public Action OnConnect { get; set; }
        public Action OnConnected { get; set; }
        public Action OnReady { get; set; }
        public Action<byte[]> OnRead { get; set; }
        public Action OnDisconnect { get; set; }
        public Action OnDisconnected { get; set; }
        public Action<string> OnError { get; set; }
        public Action OnStartScan { get; set; }
        public Action OnStopScan { get; set; }
        #endregion

        #region Value
        /// <summary>
        /// The setter passes a change straight to the live port; Connect takes its own baud rate
        /// argument when opening.
        /// </summary>
        private Baudrate _baudrate = Baudrate._115200;
        public Baudrate Baudrate
        {
            get { return _baudrate; }
            set
            {
                // The open port is touched only when Compare.SetStruct returns true.
                if (Compare.SetStruct(ref _baudrate, value))
                {
                    if (IsConnected)
                    {
                        _connectedPort.BaudRate = (int)_baudrate;
                    }
                }
            }
        }

        /// <summary>
        /// In milliseconds. Used both as SerialPort.ReadTimeout and as the polling window in Read,
        /// and copied into each new port at open time.
        /// </summary>
        private int _readTimeout = 3000;
        public int ReadTimeout
        {
            get { return _readTimeout; }
            set
            {
                if (Compare.SetStruct(ref _readTimeout, value))
                {
                    if (IsConnected)
                    {
                        _connectedPort.ReadTimeout = _readTimeout;
                    }
                }
            }
        }

        /// <summary>
        /// In milliseconds; copied into each new port at open time and applied to the live port
        /// when changed.
        /// </summary>
        private int _writeTimeout = 200;
        public int WriteTimeout
        {
            get { return _writeTimeout; }
            set
            {
                if (Compare.SetStruct(ref _writeTimeout, value))
                {
                    if (IsConnected)
                    {
                        _connectedPort.WriteTimeout = _writeTimeout;
                    }
                }
            }
        }

        /// <summary>
        /// Null while disconnected; PortClose sets it back to null.
        /// </summary>
        private SerialPort _connectedPort = null;

        /// <summary>
        /// スキャン中かどうか取得します。
        /// </summary>
        public bool IsScanning => _isScanning;
        private bool _isScanning = false;

        // null で非稼働
        private Task _scanner = null;
        /// <summary>
        /// Set by StartScan while a scanner is running; Scanner then clears its discovered list and
        /// restarts its 10-second window.
        /// </summary>
        private bool _scannerResetFlag = false;

        /// <summary>
        /// Both flags are read when the port opens and again when it closes, to decide which reader
        /// to start and which to stop.
        /// </summary>
        public bool UseAutoRead { get; set; } = true;
        public bool UseEventReader { get; set; } = false;

        /// <summary>
        /// 検出対象のチップセットのリストを取得します。
        /// </summary>
        private List<Chipset> _targetChipsets = null;

        /// <summary>
        /// 接続済みかどうか取得します。
        /// </summary>
        public bool IsConnected => _connectedPort != null && _connectedPort.IsOpen;
        #endregion

        #region Scan
        public void StartScan()
        {
            // A null _scanner means no scan task is running; Scanner sets it back to null on exit.
            if (_scanner == null)
            {
                _isScanning = true;
                OnStartScan?.Invoke();
                _scanner = Task.Run(Scanner);
            }
            else
            {
                // 停止中のスキャンも続けてリセット
                _isScanning = true;
                // Restarting a running scanner makes it report all present ports again, because
                // the reset empties discoverPorts.
                _scannerResetFlag = true;
            }
        }

        public void StopScan()
        {
            // The scanner notices this at its next loop check or before the next port, then raises
            // OnStopScan.
            _isScanning = false;
        }

        private async Task Scanner()
        {
            // 検出済みのポート番号が格納される
            var discoverPorts = new List<string>();
            // The 10-second window is measured from here, or from the last reset.
            var start = DateTime.Now;

            // スキャン時間
            const int timeout = 10000;

            // スキャン処理
            while (_isScanning && (DateTime.Now - start).TotalMilliseconds <= timeout)
            {
                // The reset is handled at the top of a pass, so a pass in progress while the flag
                // is set reports nothing new.
                if (_scannerResetFlag)
                {
                    start = DateTime.Now;
                    discoverPorts.Clear();
                    _scannerResetFlag = false;
                }

                // ポートを検出し、
                var portNames = GetPortNames();

                // _isScanning is checked before each port, so StopScan takes effect in the middle
                // of a pass.
                for (var i = 0; i < portNames.Length; i++)
                {
                    // スキャン中でない場合、
                    if (!_isScanning)
                    {
                        // スキャンを中断
                        break;
                    }

                    String portName = portNames[i];

                    // スキャンのリセットがされていない かつ 検出したポートがまだ見つけていなければ
                    if (!_scannerResetFlag && !discoverPorts.Contains(portName))
                    {
                        // 見つけた物として記録して
                        discoverPorts.Add(portName);

                        // イベント通知
                        OnDiscover?.Invoke(portName);
                    }
                }

                // Example: if "COM3" appears on the first pass, OnDiscover("COM3") fires once;
                // later passes skip it, even if the device is unplugged and plugged in again
                // within the same window.
                await Task.Delay(30);
            }

            // Cleared before OnStopScan, so a handler that calls StartScan gets a new task.
            _scanner = null;

            // 停止確認
            OnStopScan?.Invoke();
        }

        /// <summary>
        /// 使用可能なポート名を取得します。
        /// </summary>
        /// <returns></returns>
        public string[] GetPortNames()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // Other platforms use SerialPort.GetPortNames directly, with no USB or chipset
                // filter.
                return SerialPort.GetPortNames();
            }

            // ポート名のリストを記録するための変数
            var list = new List<string>();

            // デバイスのクラス GUID に紐づく PnP エンティティのコレクションを取得します。
            using var mc = new ManagementClass("Win32_PnPEntity");
            // Every Win32_PnPEntity instance is enumerated, so each 30 ms scan pass repeats a full
            // WMI query.
            using var instances = mc.GetInstances();

            // コレクションから ManagementObject を取り出し、
            foreach (var entity in instances.Cast<ManagementObject>())
            {
                // クラス GUID を取得
                var classGuid = entity.GetPropertyValue("ClassGuid");

                // クラス GUID の取得に失敗した場合 または PnP のクラス GUID が一致しない場合、
                if (classGuid == null || classGuid.ToString().ToUpper() != "{4D36E978-E325-11CE-BFC1-08002BE10318}")
                {
                    // 無視
                    continue;
                }

                // デバイス ID を取得
                var pnpDeviceId = entity.GetPropertyValue("PnpDeviceID")?.ToString() ?? string.Empty;

                // メーカーを取得
                var manufacturer = entity.GetPropertyValue("Manufacturer")?.ToString();

                // 説明を取得
                var caption = entity.GetPropertyValue("Caption")?.ToString() ?? string.Empty;

                // デバイス ID が "USB" から始まっている
                if (pnpDeviceId.StartsWith("USB"))
                {
                    // 指定したチップセットであるかどうか判定
                    if (IsTargetChipset(caption, manufacturer))
                    {
                        // ポート番号を抽出
                        var portName = ExtractComPortUsingRegex(caption);

                        // Entities whose caption contains no COM name are skipped.
                        if (!string.IsNullOrEmpty(portName))
                        {
                            list.Add(portName);
                        }
                    }
                }
            }

            // The same name can appear twice here; Scanner's discoverPorts list removes the
            // duplicate before reporting.
            return list.ToArray();
        }

        /// <summary>
        /// 正規表現を使用して COM ポート番号の抽出を行います。
        /// </summary>
        /// <param name="caption"></param>
        /// <returns></returns>
        private string ExtractComPortUsingRegex(string caption)
        {
            if (string.IsNullOrEmpty(caption))
            {
                return null;
            }

            // Matches "COM" followed by digits, ignoring case, and returns the first match.
            // Example: "USB Serial Port (COM12)" gives "COM12", because \d+ takes every digit.
            string comPortPattern = @"COM\d+";
            var match = global::System.Text.RegularExpressions.Regex.Match(caption, comPortPattern, global::System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (match.Success)
            {
                return match.Value;
            }

            return null;
        }

        /// <summary>
        /// 指定したチップセットを対象に追加します。
        /// </summary>
        /// <param name="chipset"></param>
        public void AddTargetChipset(Chipset chipset)
        {
            // The list is created lazily, so it stays null until the first chipset is added.
            if (_targetChipsets == null)
            {
                _targetChipsets = new List<Chipset>();
            }

            // Adding the same chipset twice has no effect.
            if (!_targetChipsets.Contains(chipset))
            {
                _targetChipsets.Add(chipset);
            }
        }

        /// <summary>
        /// 指定したチップセットを対象から削除します。
        /// </summary>
        /// <param name="chipset"></param>
        public void RemoveTargetChipset(Chipset chipset)
        {
            // Removing the last entry leaves an empty list, which IsTargetChipset treats as no
            // filter, so every USB port matches again.
            if (!_targetChipsets.IsNullOrEmpty())
            {
                _targetChipsets.Remove(chipset);
            }
        }

        /// <summary>
        /// 指定したチップセットかどうかを取得します。
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="manufacturer"></param>
        /// <returns></returns>
        private bool IsTargetChipset(string caption, string manufacturer)
        {
            if (_targetChipsets.IsNullOrEmpty())
            {
                // 指定がない場合は、全て対象
                return true;
            }

            // Entries are tested in the order they were added, and the first entry whose name
            // appears in the caption decides the result; a matching entry with no case below falls
            // through to the next entry.
            foreach (var item in _targetChipsets)
            {
                // The caption is never null here, because GetPortNames substitutes an empty
                // string.
                if (caption.Contains(item.ToString()))
                {
                    switch (item)
                    {
                        // These two chipsets are accepted on the caption alone.
                        case Chipset.PL2303:
                        case Chipset.MAX232:
                            // 手持ちの PL2303 / MAX232 チップセットを搭載している機器は、
                            // IoT-attach 以外には見つかりませんでした。
                            // すので、実際の動作での確認は不可能です。
                            return true;

                        // These two also require an exact, case-sensitive manufacturer string; a
                        // null manufacturer gives false.
                        case Chipset.CP210x:
                            return "Silicon Labs".Equals(manufacturer);

                        case Chipset.CH340:
                            return "wch.cn".Equals(manufacturer);
                    }
                }
            }

            return false;
        }
        #endregion

        #region Action
        /// <summary>
        /// 指定したポート名に接続を試みます。
        /// </summary>
        /// <returns></returns>
        public bool Connect(string portName, Baudrate baudrate)
        {
            // The enum value is cast to int, so it is used directly as the rate.
            return Connect(portName, (int)baudrate);
        }

        /// <summary>
        /// 指定したポート名に接続を試みます。
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="baudrate"></param>
        /// <returns></returns>
        public bool Connect(string portName, int baudrate = 115200)
        {
            // Scanning stops even when the connection is refused below.
            StopScan();

            // An open port makes this return false with no callbacks; a port object that exists
            // but is closed is replaced by the new one.
            if (string.IsNullOrEmpty(portName) || IsConnected)
            {
                return false;
            }

            // 通知
            OnConnect?.Invoke();

            // A zero or negative rate falls back to 115200.
            if (baudrate <= 0)
            {
                baudrate = 115200;
            }

            return PortOpen(portName, baudrate);
        }

        // PortOpen
        private bool PortOpen(string portName, int baudrate)
        {
            // Assigned before Open so that PortClose, called from the catch, can dispose it.
            _connectedPort = new SerialPort(portName, baudrate, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                DtrEnable = true,
                RtsEnable = true,
                ReadTimeout = _readTimeout,
                WriteTimeout = _writeTimeout
            };

            try
            {
                // Any exception from Open, such as a port that is in use or missing, goes to the
                // catch, which raises OnError and then cleans up.
                _connectedPort.Open();

                // OnConnected fires right after Open, before the reader is attached and before the
                // buffers are discarded.
                OnConnected?.Invoke();

                if (UseAutoRead)
                {
                    if (UseEventReader)
                    {
                        _connectedPort.DataReceived += DataReceived;
                    }
                    else
                    {
                        StartReader();
                    }
                }
                _connectedPort.PinChanged += PinChanged;
                _connectedPort.ErrorReceived += Error;
                // The polling reader is already running at this point, so bytes it takes before
                // these calls are delivered rather than discarded.
                _connectedPort.DiscardOutBuffer();
                _connectedPort.DiscardInBuffer();

                return true;
            }
            catch (Exception e)
            {
                OnError?.Invoke(e.Message);

                // IsConnected is false after a failed Open, so PortClose only disposes the port,
                // unhooks its handlers and raises OnDisconnected.
                PortClose();

                return false;
            }
        }

        /// <summary>
        /// 指定したポートを切断を試みます。
        /// </summary>
        /// <returns>切断に成功した場合は True を、それ以外の場合は False を返却。</returns>
        public bool Disconnect()
        {
            // No port object means nothing to close, so no callbacks fire.
            if (_connectedPort == null)
            {
                return false;
            }

            // 切断時にイベントを通知
            OnDisconnect?.Invoke();

            // OnDisconnect fires before the port closes, and OnDisconnected fires after a
            // successful close.
            return PortClose();
        }

        // PortClose
        private bool PortClose()
        {
            try
            {
                // Close is called only on an open port, but Dispose runs in every case.
                if (IsConnected)
                {
                    _connectedPort.Close();
                }
                _connectedPort.Dispose();

                if (UseAutoRead)
                {
                    if (UseEventReader)
                    {
                        _connectedPort.DataReceived -= DataReceived;
                    }
                    else
                    {
                        // StopReader only clears the flag; the Reader task exits when its loop
                        // next checks it.
                        StopReader();
                    }
                }

                _connectedPort.PinChanged -= PinChanged;
                _connectedPort.ErrorReceived -= Error;
                _connectedPort = null;

                OnDisconnected?.Invoke();
                return true;
            }
            catch (global::System.IO.IOException e)
            {
                // After an IOException the port reference is dropped without OnDisconnected; other
                // exceptions reach the caller.
                _connectedPort = null;
                OnError?.Invoke(e.Message);
                return false;
            }
        }

        private void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            Console.WriteLine("Input data received");
            // Runs on the port's event thread and can wait up to ReadTimeout inside Read.
            var bytes = Read();

            if (!bytes.IsNullOrEmpty())
            {
                OnRead?.Invoke(bytes);
            }
        }

        private void PinChanged(object sender, SerialPinChangedEventArgs e)
        {

        }

        private void Error(object sender, SerialErrorReceivedEventArgs e)
        {
            // Passes the name of the SerialError value as the error text.
            OnError?.Invoke(e.EventType.ToString());
        }

        /// <summary>
        /// 指定したポートにバイトを書き込みます。
        /// </summary>
        public void Write(byte[] bytes)
        {
            // Calls made while disconnected, or with no bytes, are ignored; a timeout from
            // SerialPort.Write reaches the caller.
            if (!bytes.IsNullOrEmpty() && IsConnected)
            {
                _connectedPort.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// 指定したポートのバイトを取得します。
        /// </summary>
        public byte[] Read()
        {
            var start = DateTime.Now;
            // With no port the timeout is 0, and the loop below exits at once because IsConnected
            // is false.
            var timeout = _connectedPort?.ReadTimeout ?? 0;

            try
            {
                // Polls without pausing and returns whatever is buffered the first time any bytes
                // exist, so one message can arrive in several pieces. Example: with ReadTimeout
                // 3000 and no data, this spins for about 3 seconds and then returns null.
                while (IsConnected && (DateTime.Now - start).TotalMilliseconds <= timeout)
                {
                    var length = _connectedPort.BytesToRead;

                    if (length > 0)
                    {
                        var bytes = new byte[length];

                        _connectedPort.Read(bytes, 0, length);

                        if (!bytes.IsNullOrEmpty())
                        {
                            return bytes;
                        }
                    }
                }
            }
            catch (TimeoutException) { }
            catch (global::System.IO.IOException)
            {

            }
            // Null covers no data before the timeout, a disconnect, and a timeout or I/O error.
            return null;
        }

        /// <summary>
        /// 指定したポートから 1 バイトを取得します。
        /// ブロッキング呼出です。
        /// </summary>
        public byte[] ReadNext()
        {
            // A single-element array, or null on a timeout or disconnect.
            return ReadRange(1);
        }

        /// <summary>
        /// 指定したポートから指定した長さ分のバイトを取得します。
        /// ブロッキング呼出です。
        /// </summary>
        public byte[] ReadRange(int length = 1)
        {
            if (length <= 0)
            {
                // A zero or negative length falls back to Read, which returns whatever is
                // buffered.
                return Read();
            }

            try
            {
                var bytes = new byte[length];
                var read = 0;
                while (IsConnected && read < length)
                {
                    // Each SerialPort.Read call blocks up to ReadTimeout and throws
                    // TimeoutException when nothing arrives; the catch below then returns null and
                    // drops any bytes already read. Example: for length 4, a read of 3 followed by
                    // a read of 1 fills the array.
                    read += _connectedPort.Read(bytes, read, length - read);
                }
                // A disconnect partway through leaves read below length, so null is returned.
                return read < length ? null : bytes;
            }
            catch (TimeoutException) { }
            catch (global::System.IO.IOException)
            {

            }

            return null;
        }

        /// <summary>
        /// リーダーを実行します。
        /// </summary>
        private void StartReader()
        {
            // 停止中のリーダーも続けて読む
            _isReading = true;
            // If the previous task has not exited yet, only the flag is set, and that task keeps
            // reading.
            if (_reader == null)
            {
                _reader = Task.Run(Reader);
            }
        }

        /// <summary>
        /// リーダーを停止します。
        /// </summary>
        private void StopReader()
        {
            _isReading = false;
        }

        /// <summary>
        /// リーダーの処理を行います。
        /// </summary>
        private void Reader()
        {
            // The loop ends when the flag is cleared or the port closes; each Read can wait up to
            // ReadTimeout, so a stop takes effect within about that time.
            while (_isReading && IsConnected)
            {
                var bytes = Read();

                if (!bytes.IsNullOrEmpty())
                {
                    OnRead?.Invoke(bytes);
                }
            }
            // Cleared on exit so that the next StartReader starts a new task.
            _reader = null;
        }

        public void DiscardOutBuffer()
        {
            // Ignored while disconnected, as is DiscardInBuffer.
            if(IsConnected)
            {
                _connectedPort.DiscardOutBuffer();
            }
        }

        public void DiscardInBuffer()
        {
            if (IsConnected)
            {
                _connectedPort.DiscardInBuffer();
            }
        }
        #endregion

        #region Reader
        /// <summary>
        /// リーダーの処理が行われているかどうか取得します。
        /// </summary>
        private bool _isReading = false;

        /// <summary>
        /// リーダーを取得します。
        /// </summary>
        private Task _reader;
        #endregion
    }
}
