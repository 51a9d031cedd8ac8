/*
 * Runs the server against a temporary data folder and checks its compile and upload sessions from
 * end to end. Sources compile to main.hex in the compile folder. Upload and update sessions then
 * write a hex file to a stk500 Board, and the tests compare the board's flash with the image that
 * hex describes. Every test in the class shares the CompileServer fixture, so all of them see the
 * same compile folder and toolchain link, and a test that removes the link restores it. Serial
 * sessions check that an upload hands the board's port back when it ends.
 */
using Xunit;

namespace Tests
{
    /// <summary>
    /// The server with its own data folder, whose compiler/avr-gcc links to Debian's AVR toolchain.
    /// </summary>
    public class CompileServer : ServerProcess, IDisposable
    {
        /// <summary>
        /// A new folder for each run, named by 32 hex digits of a GUID, is handed to the server as
        /// XDG_DATA_HOME, and the toolchain and compile paths below are built inside it.
        /// </summary>
        private static readonly string DataPath = Path.Combine(Path.GetTempPath(), "data-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The symbolic link the constructor creates points at /usr, and deleting it is how a test
        /// takes the toolchain away.
        /// </summary>
        public static readonly string Toolchain = Path.Combine(DataPath, "galbetro", "garvoro", "compiler", "avr-gcc");

        public static string CompilePath => Path.Combine(DataPath, "galbetro", "garvoro", "compile");

        public CompileServer() : base(new Dictionary<string, string> { ["XDG_DATA_HOME"] = DataPath })
        {
            // The compiler folder must exist before the link can be created inside it.
            Directory.CreateDirectory(Path.GetDirectoryName(Toolchain)!);
            File.CreateSymbolicLink(Toolchain, "/usr");
        }

        /// <summary>
        /// The class lists IDisposable itself, so calls through the interface, as xUnit makes for a
        /// fixture, reach this method and not the base one. The server is stopped first. The link
        /// is deleted on its own before the recursive delete of the data folder.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
            File.Delete(Toolchain);
            Directory.Delete(DataPath, true);
        }
    }

    public class CompileUploadTests(CompileServer server) : IClassFixture<CompileServer>
    {
        /// <summary>
        /// This is the firmware hex shipped with the server. Tests copy it as main.hex, or expect
        /// it on the board after an update to 1.0.0.
        /// </summary>
        private static readonly string Firmware = Path.Combine(Board.Root, "src", "Server", "device", "firmware", "robokitRS.1.0.0.hex");

        /// <summary>
        /// Toggles PORTB bit 5 every 500 ms, which gives a small program that compiles quickly.
        /// </summary>
        private const string Blink = "#include \"RoboKit_RS.h\"\nint main(void) { DDRB |= 1 << 5; for (;;) { PORTB ^= 1 << 5; _delay_ms(500); } }";

        /// <summary>The flash image that a board holds after it was given the Intel HEX lines.</summary>
        private static byte[] Image(IEnumerable<string> hexLines)
        {
            // Starts from 32768 bytes of 0xFF, the value of erased flash, so every byte that no
            // record covers stays 0xFF.
            var flash = Enumerable.Repeat((byte)0xFF, 32768).ToArray();
            // The leading colon is dropped and the rest is decoded. Byte 3 is the record type, and
            // only data records (type 0) are kept, so the end-of-file record and any address
            // records are skipped.
            foreach (var record in hexLines.Select(line => Convert.FromHexString(line.Trim().Substring(1))).Where(r => r[3] == 0))
            {
                // Byte 0 is the data length and bytes 1–2 are the big-endian address. Data starts
                // at byte 4, and the trailing checksum is not checked. For example, a record with
                // length 16 at address 0x0020 copies its data to flash[0x20..0x2F].
                Array.Copy(record, 4, flash, record[1] << 8 | record[2], record[0]);
            }
            return flash;
        }

        /// <summary>Intel HEX lines that fill the flash below the bootloader, so that programming takes a while.</summary>
        private static IEnumerable<string> FullFlash()
        {
            // 0x7000 / 16 gives 1792 records of 16 bytes, at addresses 0x0000 to 0x6FF0.
            for (int address = 0; address < 0x7000; address += 16)
            {
                // The header is length 16, then the address high byte, the address low byte and
                // type 0, followed by 16 bytes of 0x5A.
                var record = new byte[] { 16, (byte)(address >> 8), (byte)address, 0 }.Concat(Enumerable.Repeat((byte)0x5A, 16)).ToArray();
                // The checksum is the two's complement of the byte sum. For address 0 the sum is
                // 16 + 16 × 0x5A = 1456, which is 0xB0 mod 256, so the checksum is 0x100 − 0xB0 =
                // 0x50.
                yield return ":" + Convert.ToHexString(record) + ((byte)(0x100 - record.Sum(b => b))).ToString("X2");
            }
            // This is the end-of-file record.
            yield return ":00000001FF";
        }

        /// <summary>
        /// Asserts only that the compile call got no error answer. Steps, completion and size
        /// errors arrive later as notifications on the returned client, which the caller owns and
        /// disposes.
        /// </summary>
        private async Task<RpcClient> Compile(string sourceCode)
        {
            var client = await server.Connect("/scratch/compile");
            Assert.Null(RpcClient.ErrorCode(await client.Call("compile", new { deviceId = "robokitRS", sourceCode }, 60)));
            return client;
        }

        [Fact]
        public async Task CompiledProgramIsUploadedToTheBoard()
        {
            // The compile client is disposed, after its completed notification, before main.hex is
            // read.
            using (var compile = await Compile(Blink))
            {
                foreach (var step in new[] { "Compiling", "Compiling", "Linking", "Generating" }) // main.c, then RoboKit_RS.c
                {
                    Assert.Equal(step, (await compile.Notification("compileStep")).GetProperty("step").GetString());
                }
                await compile.Notification("completed");
            }
            var hex = File.ReadAllLines(Path.Combine(CompileServer.CompilePath, "main.hex"));

            using var board = new Board("stk500", 50);
            using var upload = await server.Connect("/scratch/upload");
            await upload.Call("upload", new { deviceId = "robokitRS", peripheralId = board.PortName, baudrate = 115200 });
            // A progress notification must arrive before completed, and each is awaited for up to
            // 10 seconds.
            await upload.Notification("progress", seconds: 10);
            await upload.Notification("completed", seconds: 10);
            // The board must hold exactly the bytes the compiled hex describes, with 0xFF
            // everywhere else.
            Assert.Equal(Image(hex), board.Flash);
        }

        [Fact]
        public async Task SessionsCompilingAtOnceAllComplete()
        {
            // Three sessions compile the same source at once, and each of them, not just the
            // first, must reach completed.
            await Task.WhenAll(Enumerable.Range(0, 3).Select(async _ =>
            {
                using var compile = await Compile(Blink);
                await compile.Notification("completed");
            }));
        }

        [Fact]
        public async Task ProgramOverTheUploadSizeIsRefused()
        {
            // A 32300-byte table in program memory pushes the image just past the size limit.
            // Reading it through the volatile index keeps the compiler from dropping the table.
            using var compile = await Compile("#include \"RoboKit_RS.h\"\n#include <avr/pgmspace.h>\n"
                + "const unsigned char table[32300] PROGMEM = { 1 };\nvolatile int i;\n"
                + "int main(void) { PORTB = pgm_read_byte(&table[i]); for (;;) { } }");
            // The compile call itself succeeds. The size problem arrives as an error notification
            // that carries the overflow percentage.
            var error = await compile.Notification("error");
            Assert.Equal("PROGRAM_SIZE_OVERFLOW", error.GetProperty("message").GetString());
            Assert.InRange(error.GetProperty("percentage").GetDouble(), 100.01, 101.59);
        }

        [Fact]
        public async Task EmptySourceGetsAnErrorAnswer()
        {
            using var compile = await server.Connect("/scratch/compile");
            // An empty source is refused by the call itself with -32602, the JSON-RPC code for
            // invalid params.
            Assert.Equal(-32602, RpcClient.ErrorCode(await compile.Call("compile", new { deviceId = "robokitRS", sourceCode = "" })));
        }

        [Fact]
        public async Task UpdateBorrowsThePortOfTheSerialSession()
        {
            using var board = new Board("stk500", 51);
            using var serial = await server.Connect("/scratch/serial");
            // The serial session holds the board's port before the update starts.
            await serial.Call("connect", new { peripheralId = board.PortName, baudrate = 115200 });
            await serial.Notification("connected");

            using var upload = await server.Connect("/scratch/upload");
            // The update runs while the serial session owns the port. The second connected
            // notification shows that the port was handed back afterwards.
            await upload.Call("update", new { deviceId = "robokitRS", version = "1.0.0", peripheralId = board.PortName, baudrate = 115200 });
            await upload.Notification("completed", seconds: 10);
            await serial.Notification("connected");
            Assert.Equal(Image(File.ReadAllLines(Firmware)), board.Flash);

            // A version other than the shipped one ends in an UPDATE_FAILED error notification,
            // not in an error answer to the call.
            await upload.Call("update", new { deviceId = "robokitRS", version = "0.0.1", peripheralId = board.PortName, baudrate = 115200 });
            Assert.Equal("UPDATE_FAILED", (await upload.Notification("error")).GetProperty("message").GetString());
        }

        [Fact]
        public async Task CompileFailuresGetErrorAnswers()
        {
            using var compile = await server.Connect("/scratch/compile");
            // This failure comes back as the call's own answer, with code -32500.
            Assert.Equal(-32500, RpcClient.ErrorCode(await compile.Call("compile", new { deviceId = "ep", sourceCode = Blink }))); // no library
            // With the link gone, the same call for robokitRS is answered with -32602.
            File.Delete(CompileServer.Toolchain);
            try
            {
                Assert.Equal(-32602, RpcClient.ErrorCode(await compile.Call("compile", new { deviceId = "robokitRS", sourceCode = Blink })));
            }
            finally
            {
                // The link is restored even when the assertion fails, because the other tests in
                // the class share the fixture and its toolchain.
                File.CreateSymbolicLink(CompileServer.Toolchain, "/usr");
            }
        }

        [Fact]
        public async Task FailedUploadIsReportedAndGivesThePortBack()
        {
            using var board = new Board("stk500", 52, "1e9514");
            using var serial = await server.Connect("/scratch/serial");
            await serial.Call("connect", new { peripheralId = board.PortName, baudrate = 115200 });
            await serial.Notification("connected");
            // The upload sends CompilePath/main.hex, so a known hex is placed there first.
            Directory.CreateDirectory(CompileServer.CompilePath);
            File.Copy(Firmware, Path.Combine(CompileServer.CompilePath, "main.hex"), true);

            using var upload = await server.Connect("/scratch/upload");
            // Without a peripheralId and baudrate, the call is refused at once with -32500.
            Assert.Equal(-32500, RpcClient.ErrorCode(await upload.Call("upload", new { deviceId = "robokitRS" })));
            // With the port given, the call is accepted, and the failure arrives later as an
            // UPDATE_FAILED notification.
            await upload.Call("upload", new { deviceId = "roe", peripheralId = board.PortName, baudrate = 115200 });
            Assert.Equal("UPDATE_FAILED", (await upload.Notification("error", seconds: 10)).GetProperty("message").GetString());
            // Even after a failed upload, the serial session gets its port back and reports
            // connected again.
            await serial.Notification("connected");
        }

        [Fact]
        public async Task UploadAskedAgainWhileUploadingIsCompleted()
        {
            using var board = new Board("stk500", 53);
            Directory.CreateDirectory(CompileServer.CompilePath);
            File.Copy(Firmware, Path.Combine(CompileServer.CompilePath, "main.hex"), true);

            using var upload = await server.Connect("/scratch/upload");
            var request = new { deviceId = "robokitRS", peripheralId = board.PortName, baudrate = 115200 };
            // The second request arrives while the first is still running, and the test waits for
            // one completed notification within 10 seconds.
            await upload.Call("upload", request);
            await upload.Call("upload", request);
            await upload.Notification("completed", seconds: 10);
        }

        [Fact]
        public async Task CanceledUploadIsReportedAndTheServerGoesOn()
        {
            Directory.CreateDirectory(CompileServer.CompilePath);
            // 1792 full records make programming last long enough to cancel after the first
            // progress notification.
            File.WriteAllLines(Path.Combine(CompileServer.CompilePath, "main.hex"), FullFlash());
            // The four boards, numbers 54 to 57, serve one concurrent session each.
            var boards = Enumerable.Range(54, 4).Select(number => new Board("stk500", number)).ToArray();
            try
            {
                for (int i = 0; i < 30; i++) // four sessions at once, over and over: the two closes of one port clash only now and then
                {
                    await Task.WhenAll(boards.Select(async board =>
                    {
                        using var upload = await server.Connect("/scratch/upload");
                        await upload.Call("upload", new { deviceId = "robokitRS", peripheralId = board.PortName, baudrate = 115200 });
                        await upload.Notification("progress", seconds: 10);
                        // The cancel call is answered without an error while the upload runs, and
                        // a canceled notification follows.
                        Assert.Null(RpcClient.ErrorCode(await upload.Call("cancel")));
                        await upload.Notification("canceled");
                    }));
                }
            }
            finally
            {
                // The boards are disposed even if a round fails.
                foreach (var board in boards)
                {
                    board.Dispose();
                }
            }
            // After 120 canceled uploads, a new session can still be opened, and a cancel with
            // nothing running is answered without an error.
            using var check = await server.Connect("/scratch/upload");
            Assert.Null(RpcClient.ErrorCode(await check.Call("cancel")));
        }
    }
}
