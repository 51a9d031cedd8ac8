/*
 * xUnit tests that drive the server through its WebSocket paths and check both the JSON-RPC
 * answers and the notifications that follow them. All tests of the class share one ServerProcess,
 * and each test opens its own client, so every test gets its own session. The flash-drive write
 * test instead starts its own DriveServer, whose environment points the server at a temporary
 * folder. Serial tests use a Board whose PortName is the peripheralId they discover and connect
 * to.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The fixture is created once before the first test and disposed after the last one.
    /// </summary>
    public class ServerTests(ServerProcess server) : IClassFixture<ServerProcess>
    {
        [Fact]
        public async Task SerialSessionTalksToTheBoard()
        {
            using var board = new Board("echo", 40);
            using var client = await server.Connect("/scratch/serial");
            var connect = new { peripheralId = board.PortName, baudrate = 115200 };

            // The answer to discover is not checked; the test waits for a discovered notification
            // with this board's port. Notifications for other ports stay in the client's buffer.
            await client.Call("discover");
            await client.Notification("discovered", p => p.GetProperty("peripheralId").GetString() == board.PortName);
            Assert.Null(RpcClient.ErrorCode(await client.Call("connect", connect)));
            Assert.Equal(board.PortName, (await client.Notification("connected")).GetProperty("peripheralId").GetString());

            await client.Call("send", new { message = "aGk=", encoding = "base64" });
            var echo = new List<byte>();
            // The echoed bytes may arrive split over several received notifications, so they are
            // collected until two bytes have arrived.
            while (echo.Count < 2)
            {
                echo.AddRange(Convert.FromBase64String((await client.Notification("received")).GetProperty("message").GetString()));
            }
            Assert.Equal("hi"u8.ToArray(), echo);

            // nothing to read: the read answers when it times out, and says so
            Assert.Null(RpcClient.ErrorCode(await client.Call("read", new { length = 1 })));
            Assert.Equal("ReadWriteTimeout", (await client.Notification("error")).GetProperty("message").GetString());

            // A second connect on a session that is already connected is refused with -32600.
            Assert.Equal(-32600, RpcClient.ErrorCode(await client.Call("connect", connect)));
        }

        [Fact]
        public async Task ClosedSerialSessionLetsGoOfItsOwnPortOnly()
        {
            using var board = new Board("echo", 80);
            using var holder = await server.Connect("/scratch/serial");
            var connect = new { peripheralId = board.PortName, baudrate = 115200 };
            await holder.Call("connect", connect);
            await holder.Notification("connected");
            // A second session asking for a port that another session holds is refused.
            using (var refused = await server.Connect("/scratch/serial"))
            {
                Assert.Equal(-32600, RpcClient.ErrorCode(await refused.Call("connect", connect)));
            }
            // Gives the server time to end the refused session before the next check. Without it,
            // the check could pass before any release happens.
            await Task.Delay(500); // the refused session is closed
            using var other = await server.Connect("/scratch/serial");
            // Still refused: ending the refused session must not free the port that the holder
            // owns.
            Assert.Equal(-32600, RpcClient.ErrorCode(await other.Call("connect", connect)));
        }

        [Fact]
        public async Task FlashDriveDiscoveryEndsWithScanStopped()
        {
            using var client = await server.Connect("/scratch/flashdrive");
            await client.Call("discover");
            await client.Call("stopDiscover");
            // Only returns once the scanStopped notification arrives, or fails after the default
            // five seconds.
            await client.Notification("scanStopped");
        }

        [Fact]
        public async Task FlashDriveSessionWritesOntoTheDrive()
        {
            // The folder's full path is the peripheralId that the session discovers and connects
            // to.
            var drive = Directory.CreateTempSubdirectory("usb-").FullName;
            using var driveServer = new DriveServer(drive);
            using var client = await driveServer.Connect("/scratch/flashdrive");

            await client.Call("discover");
            await client.Notification("discovered", p => p.GetProperty("peripheralId").GetString() == drive);
            // The first discovered notification was already consumed, so a second one shows that
            // the scan started over.
            await client.Call("discover"); // asked again while scanning: the scan starts over
            await client.Notification("discovered", p => p.GetProperty("peripheralId").GetString() == drive);
            Assert.Null(RpcClient.ErrorCode(await client.Call("connect", new { peripheralId = drive })));
            Assert.Equal(drive, (await client.Notification("connected")).GetProperty("peripheralId").GetString());

            Assert.Null(RpcClient.ErrorCode(await client.Call("write", new { path = "project/main.txt", message = "aGk=", encoding = "base64" })));
            Assert.Equal("hi"u8.ToArray(), File.ReadAllBytes(Path.Combine(drive, "project", "main.txt")));
            // "folder" is not an accepted type, so the answer is -32602 and the file is kept,
            // which the next delete confirms.
            Assert.Equal(-32602, RpcClient.ErrorCode(await client.Call("delete", new { path = "project/main.txt", type = "folder" })));
            Assert.True((await client.Call("delete", new { path = "project/main.txt", type = "file" })).GetProperty("result").GetBoolean());
            // The folder can be deleted as a directory because its only file was deleted first.
            Assert.True((await client.Call("delete", new { path = "project", type = "directory" })).GetProperty("result").GetBoolean());
            Assert.Empty(Directory.GetFileSystemEntries(drive));

            // Removing the folder while connected must produce a PeripheralConnectionLost error
            // notification.
            Directory.Delete(drive); // the drive is pulled out
            Assert.Equal("PeripheralConnectionLost", (await client.Notification("error")).GetProperty("message").GetString());
        }

        /// <summary>
        /// Each row gives a path, a method, params as JSON text, and the expected error code; the
        /// write and delete rows use sessions that never connected.
        /// </summary>
        [Theory]
        [InlineData("/scratch/serial", "blink", "{}", -32601)]
        [InlineData("/scratch/serial", "connect", """{"baudrate":115200}""", -32602)]
        [InlineData("/scratch/flashdrive", "connect", """{"peripheralId":"/media/usb"}""", -32602)]
        [InlineData("/scratch/flashdrive", "write", """{"path":"a.txt","message":"a"}""", -32600)]
        [InlineData("/scratch/flashdrive", "delete", """{"path":"a.txt","type":"file"}""", -32600)]
        [InlineData("/scratch/upload", "blink", "{}", -32601)]
        [InlineData("/scratch/compile", "compile", "{}", -32500)]
        public async Task WrongCallsGetErrorAnswers(string path, string method, string parameters, int code)
        {
            using var client = await server.Connect(path);
            // The parsed JsonElement is serialized unchanged, so the row's JSON text is sent as
            // the params.
            Assert.Equal(code, RpcClient.ErrorCode(await client.Call(method, JsonDocument.Parse(parameters).RootElement)));
        }

        [Fact]
        public async Task UnknownPathIsClosed()
        {
            using var client = await server.Connect("/scratch/ble");
            // The server closes the socket for this path, and the client reports that close as a
            // WebSocketException.
            await Assert.ThrowsAsync<WebSocketException>(() => client.Call("discover"));
        }

        /// <summary>
        /// The server with stubs/usbdrive.so, which shows the folder as a plugged-in USB drive while it exists.
        /// </summary>
        private sealed class DriveServer(string drive) : ServerProcess(new Dictionary<string, string>
        {
            ["USB_DRIVE"] = drive,
            ["LD_PRELOAD"] = Environment.GetEnvironmentVariable("LD_PRELOAD") + " " + Path.Combine(Board.Root, "stubs", "usbdrive.so"),
        });
    }
}
