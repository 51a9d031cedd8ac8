/*
 * Drives two serial port wrappers against echo boards. The Ports.SimpleSerialPort reports problems
 * as ErrorCode values through OnError and raises callbacks for connect, disconnect, read and scan.
 * The older IO.SimpleSerialPort answers with bools and nulls instead. Lists that callbacks fill
 * are locked, and they are checked through WaitFor, which polls for up to three seconds.
 */
using DormeTix.DotNet.System.IO;
using Xunit;
using ErrorCode = DormeTix.DotNet.System.IO.Ports.SimpleSerialPort.ErrorCode;
using OlderSerialPort = DormeTix.DotNet.System.IO.SimpleSerialPort;
using SimpleSerialPort = DormeTix.DotNet.System.IO.Ports.SimpleSerialPort;

namespace Tests
{
    public class DotNetSystemSerialTests
    {
        private static readonly byte[] Data = { 0x00, 0x0d, 0x0a, 0x41, 0x7f, 0xff };

        /// <summary>
        /// Polls every 10 ms until the condition holds or three seconds pass. It then returns one
        /// last evaluation, so a condition that turns true at the deadline still counts.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.Now.AddSeconds(3);
            while (!condition() && DateTime.Now < deadline)
            {
                Thread.Sleep(10);
            }
            return condition();
        }

        [Fact]
        public void Scan_DiscoversBoardLink()
        {
            using var board = new Board("echo", 10);
            var port = new SimpleSerialPort();
            var found = new List<string>();
            var stopped = false;
            // The list is locked both in the callback and in every check that reads it.
            port.OnDiscovered = name => { lock (found) found.Add(name); };
            port.OnScanStopped = () => stopped = true;

            port.Scan();
            Assert.True(WaitFor(() => { lock (found) return found.Contains(board.PortName); }));
            port.Scan(); // a scan asked for again while scanning starts over and finds the link anew
            // A count of 2 shows that the restarted scan reported the same link a second time.
            Assert.True(WaitFor(() => { lock (found) return found.Count(name => name == board.PortName) == 2; }));
            port.StopScan();
            Assert.True(WaitFor(() => stopped));
        }

        [Theory]
        [InlineData(false, 11)]
        [InlineData(true, 12)]
        public void Connect_WritesAndReadsEcho(bool useEventReader, int number)
        {
            using var board = new Board("echo", number);
            var port = new SimpleSerialPort { UseEventReader = useEventReader };
            var received = new List<byte>();
            var errors = new List<ErrorCode>();
            bool connected = false, disconnected = false;
            // The flags are read as soon as Connect and Disconnect return, so these callbacks must
            // fire before those calls return.
            port.OnConnected = () => connected = true;
            port.OnDisconnected = () => disconnected = true;
            // OnRead may pass null. It is replaced by an empty array so that AddRange does not
            // throw.
            port.OnRead = bytes => { lock (received) received.AddRange(bytes ?? new byte[0]); };
            port.OnError = errors.Add;

            port.Connect(board.PortName, Baudrate._9600);
            Assert.True(connected);
            Assert.Equal(board.PortName, port.ConnectedPortName);
            port.Write(Data);
            // The board echoes, so all six bytes, including 0x00, CR, LF and 0xFF, must come back
            // unchanged and in order.
            Assert.True(WaitFor(() => { lock (received) return received.Count >= Data.Length; }));
            lock (received) Assert.Equal(Data, received);
            Assert.Empty(errors);

            port.Disconnect();
            Assert.True(disconnected);
            Assert.False(port.IsConnected);
        }

        [Fact]
        public void ReadLength_ReturnsEcho_ThenTimesOut()
        {
            using var board = new Board("echo", 13);
            // With auto-read off, the test reads by hand, and each read waits at most 200 ms.
            var port = new SimpleSerialPort { UseAutoRead = false, ReadTimeout = 200 };
            var errors = new List<ErrorCode>();
            port.OnError = errors.Add;

            port.Connect(board.PortName);
            // Reading with nothing received gives an empty string and, as the later check shows,
            // no error code.
            Assert.Equal("", port.ReadToString());
            port.Write(Data);
            Assert.Equal(Data, port.Read(Data.Length));
            Assert.Empty(errors);
            // Nothing is left to read, so this read times out and reports ReadWriteTimeout exactly
            // once.
            port.Read(1);
            Assert.Equal(new[] { ErrorCode.ReadWriteTimeout }, errors);
            port.Disconnect();
        }

        [Fact]
        public void Connect_Write_Disconnect_ReportErrorCodes()
        {
            using var board = new Board("echo", 14);
            var port = new SimpleSerialPort { UseAutoRead = false };
            var errors = new List<ErrorCode>();
            port.OnError = errors.Add;

            // Each failing call adds one code, in the order asserted below. The first three are an
            // empty name, a name that does not exist and baud rate 1234.
            port.Connect("");
            port.Connect(board.PortName + "0");
            port.Connect(board.PortName, 1234);
            // The empty write is reported as InvalidData although the port is closed, so the data
            // is checked before the connection.
            port.Write(new byte[0]);
            port.Write(Data);
            port.Disconnect();
            // The first connect succeeds and adds no code, and only the second one fails.
            port.Connect(board.PortName);
            port.Connect(board.PortName);

            Assert.Equal(new[]
            {
                ErrorCode.InvalidPortName, ErrorCode.ConnectionFailed, ErrorCode.InvalidBaudRate, ErrorCode.InvalidData, ErrorCode.PortNotConnected,
                ErrorCode.PortNotConnected, ErrorCode.PortAlreadyOpened,
            }, errors);
            Assert.True(port.IsConnected);
            port.Disconnect();
        }

        [Fact]
        public void OlderPort_ConnectsEchoesAndDisconnects()
        {
            using var board = new Board("echo", 15);
            var port = new OlderSerialPort();
            var received = new List<byte>();
            bool connected = false, disconnected = false;
            port.OnConnected = () => connected = true;
            port.OnDisconnected = () => disconnected = true;
            port.OnRead = bytes => { lock (received) received.AddRange(bytes); };

            // This port answers with false for an empty name, for a second connect and for a
            // disconnect while it is closed.
            Assert.False(port.Connect(""));
            Assert.True(port.Connect(board.PortName, Baudrate._9600));
            Assert.True(connected);
            Assert.False(port.Connect(board.PortName));
            port.Write(Data);
            Assert.True(WaitFor(() => { lock (received) return received.Count >= Data.Length; }));
            lock (received) Assert.Equal(Data, received);

            Assert.True(port.Disconnect());
            Assert.True(disconnected);
            Assert.False(port.Disconnect());
            Assert.True(port.Connect(board.PortName)); // reads again after connecting at once
            port.Write(Data);
            Assert.True(WaitFor(() => { lock (received) return received.Count >= 2 * Data.Length; }));
            Assert.True(port.Disconnect());
            port.StartScan();
            port.StopScan();
            port.StartScan(); // a scan asked for again while it stops goes on
            Thread.Sleep(100);
            // After 100 ms the restarted scan is still running, so the earlier stop did not end
            // it.
            Assert.True(port.IsScanning);
            port.StopScan();

            // the timeout set before connecting is the one the port reads with
            var quiet = new OlderSerialPort { UseAutoRead = false, ReadTimeout = 200 };
            Assert.True(quiet.Connect(board.PortName));
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // No data arrives, so Read returns null after about the 200 ms timeout. The range of
            // 100–2000 ms allows for scheduling.
            Assert.Null(quiet.Read());
            Assert.InRange(watch.ElapsedMilliseconds, 100, 2000);
            Assert.True(quiet.Disconnect());
            // Reads on a closed port return null instead of throwing.
            Assert.Null(quiet.Read());
            Assert.Null(quiet.ReadRange(2));
            Assert.False(quiet.Connect(board.PortName + "0"));
        }
    }
}
