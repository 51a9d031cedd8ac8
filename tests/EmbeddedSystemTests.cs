/*
 * Runs the AVR compiler and the STK500 v1 programmer directly, without the server. A small project
 * with a led library is compiled in a temporary folder, and Intel HEX blocks are programmed into a
 * stk500 Board and verified. xUnit makes a new instance for every test, so each test gets its own
 * folder, which Dispose removes.
 */
using System.Text.RegularExpressions;
using DormeTix.CSharp.EmbeddedSystem.Microcontroller.Compile;
using DormeTix.CSharp.EmbeddedSystem.Microcontroller.IO.STK500.V1;
using DormeTix.CSharp.EmbeddedSystem.Microcontroller.Unit;
using IntelHexFormatReader;
using IntelHexFormatReader.Model;
using Xunit;

namespace Tests
{
    public sealed class EmbeddedSystemTests : IDisposable
    {
        private static readonly string[] Full = { ":0400000001020304F2", ":040080001112131432", ":040100002122232471", ":00000001FF" };
        private static readonly string[] Gap = { ":04000000A1A2A3A472", ":04010000B1B2B3B431", ":00000001FF" };

        private readonly string _directory = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(_directory, true);

        private async Task<(List<CompileStep> Steps, List<string> Lines, List<string> Errors, bool Completed)> Compile(string source)
        {
            // Each compile recreates the library folder and overwrites main.c. Project, library
            // and output all share one folder.
            Directory.CreateDirectory(Path.Combine(_directory, "led"));
            File.WriteAllText(Path.Combine(_directory, "led", "led.h"), "void led_on(void);\n");
            File.WriteAllText(Path.Combine(_directory, "led", "led.c"), "#include <avr/io.h>\nvoid led_on(void) { DDRB = 1; PORTB = 1; }\n");
            File.WriteAllText(Path.Combine(_directory, "main.c"), source);
            var result = (Steps: new List<CompileStep>(), Lines: new List<string>(), Errors: new List<string>(), Completed: false);
            // The compiler is declared first so that the callbacks below can capture it and
            // dispose it.
            AVRCompiler compiler = null!;
            compiler = new AVRCompiler
            {
                AVRDirectoryPath = "/usr",
                OnOutputDataReceived = (info, message) =>
                {
                    // A message equal to the step's command marks the start of a step. Any other
                    // output is a tool line, such as the size report.
                    if (message == info.Command) result.Steps.Add(info.Step); else result.Lines.Add(message);
                },
                // the compile session disposes the compiler from inside its callbacks
                OnErrorDataReceived = (info, message) => { result.Errors.Add(info.Step + ": " + message); compiler.Dispose(); },
                OnCompleted = (info, message) => { result.Completed = info.Step == CompileStep.Completed; compiler.Dispose(); },
            };
            await compiler.CompileAsync(new CompileInfo
            {
                ProjectDirectoryPath = _directory,
                ProjectName = "main",
                OutputDirectoryPath = _directory,
                LibraryPath = _directory,
                LibraryName = "led",
                TargetMCU = new ATmega328P(),
            });
            return result;
        }

        [Fact]
        public async Task AVRCompilerBuildsHexAndReportsSteps()
        {
            var result = await Compile("#include \"led.h\"\nint main(void) { led_on(); for (;;); }\n");

            // Two Compiling steps, one for main.c and one for led.c, come before Linking,
            // Generating and Completed.
            Assert.Equal(new[] { CompileStep.Compiling, CompileStep.Compiling, CompileStep.Linking, CompileStep.Generating, CompileStep.Completed }, result.Steps);
            // The size report must give the program size in bytes.
            Assert.Contains(result.Lines, line => Regex.IsMatch(line, @"Program:\s+\d+ bytes"));
            Assert.Empty(result.Errors);
            Assert.True(result.Completed);
            // The hex is parsed into a 32768-byte block, and a highest modified offset above 0
            // shows that it holds data.
            var block = new HexFileReader(File.ReadLines(Path.Combine(_directory, "main.hex")), 32768).Parse();
            Assert.True(block.HighestModifiedOffset > 0);
        }

        [Fact]
        public async Task AVRCompilerReportsSyntaxErrorAndStops()
        {
            var result = await Compile("int main(void) { return 0 }\n");

            // The build stops after the first compile step, with a single error naming main.c, no
            // completion and no hex file.
            Assert.Equal(new[] { CompileStep.Compiling }, result.Steps);
            Assert.Matches(@"^Compiling: .*main\.c.*error", Assert.Single(result.Errors).ReplaceLineEndings(" "));
            Assert.False(result.Completed);
            Assert.False(File.Exists(Path.Combine(_directory, "main.hex")));
        }

        private static MemoryBlock Block(string[] lines) => new HexFileReader(lines, 32768).Parse();

        [Theory]
        [InlineData(false, 30)]
        [InlineData(true, 31)]
        public void STK501ProgramsAndVerifiesTheBoard(bool useNullCheck, int port)
        {
            using var board = new Board("stk500", port);
            var programmer = new STK501(new ATmega328P());
            var block = Block(Gap);
            programmer.Open(board.PortName, 115200);
            try
            {
                // The protocol calls must succeed in this order: sync, signature check, device
                // setup, then programming mode.
                Assert.True(programmer.EstablishSync() && programmer.CheckDeviceSignature() && programmer.InitializeDevice() && programmer.EnableProgrammingMode());
                // The first program writes data the second block does not contain, so a skipped
                // page shows up as leftover bytes.
                Assert.True(programmer.ProgramDevice(Block(Full), false, null));
                Assert.True(programmer.ProgramDevice(block, useNullCheck, null));
                // a skipped page keeps what was there before, so it no longer verifies against the block
                Assert.Equal(!useNullCheck, programmer.VerifyProgram(block, null));
                Assert.True(programmer.LeaveProgrammingMode());
            }
            finally
            {
                // Close runs even if an assertion fails.
                programmer.Close();
            }

            // Without the null check, the board holds exactly the block. With it, the skipped page
            // at 0x80 still holds the four bytes the first program wrote there.
            var expected = block.Cells.Select(cell => cell.Value).ToArray();
            if (useNullCheck)
            {
                new byte[] { 0x11, 0x12, 0x13, 0x14 }.CopyTo(expected, 0x80);
            }
            Assert.Equal(expected, board.Flash);
        }

        [Fact]
        public void STK501RefusesWrongSignature()
        {
            // A board with this signature string still syncs, but the signature check refuses it.
            using var board = new Board("stk500", 32, "1e9514");
            var programmer = new STK501(new ATmega328P());
            programmer.Open(board.PortName, 115200);

            Assert.True(programmer.EstablishSync());
            Assert.False(programmer.CheckDeviceSignature());
            programmer.Close();
        }
    }
}
