/*
 * Runs the board script for one test and removes it afterwards. The constructor clears an old
 * link, starts the script with a fresh temporary flash file, then polls every 20 ms for up to 10
 * seconds for the link. If the link never appears, it goes on without error. Dispose kills the
 * script and deletes both files.
 */
using System.Diagnostics;

namespace Tests
{
    /// <summary>
    /// Runs stubs/board.py: a serial device on a pseudo-terminal, linked at /dev/ttyUSB{number}.
    /// </summary>
    internal sealed class Board : IDisposable
    {
        public static readonly string Root = FindRoot();

        private readonly Process _process;

        public string PortName { get; }
        public string FlashPath { get; } = Path.Combine(Path.GetTempPath(), "flash-" + Guid.NewGuid().ToString("N") + ".bin");
        /// <summary>
        /// Reads the file anew on each access, so it shows what the script has written so far.
        /// </summary>
        public byte[] Flash => File.ReadAllBytes(FlashPath);

        /// <summary>
        /// The default hex string equals ATmega328P.Signature.
        /// </summary>
        public Board(string mode, int number, string signature = "1e950f")
        {
            PortName = "/dev/ttyUSB" + number;
            File.Delete(PortName);
            _process = Process.Start(new ProcessStartInfo("python3")
            {
                ArgumentList = { Path.Combine(Root, "stubs", "board.py"), mode, PortName, FlashPath, signature },
                RedirectStandardOutput = true,
            })!;
            var deadline = DateTime.Now.AddSeconds(10);
            while (!File.Exists(PortName) && DateTime.Now < deadline)
            {
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            File.Delete(PortName);
            File.Delete(FlashPath);
        }

        /// <summary>
        /// Walks up to the first folder holding stubs/board.py; with none, GetDirectoryName reaches
        /// null at the root and Path.Combine throws.
        /// </summary>
        private static string FindRoot()
        {
            var directory = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(directory, "stubs", "board.py")))
            {
                directory = Path.GetDirectoryName(directory)!;
            }
            return directory;
        }
    }
}
