/*
 * Builds a C project for an AVR chip with the avr-gcc tools and reports each step through three
 * callbacks. ExtractAVRProcZipFile unpacks the tool set embedded in the assembly into
 * AVRDirectoryPath. Every tool path is built from AVRDirectoryPath, so it must be set first.
 * CompileAsync compiles each source to an object file, links them into an .elf, turns that into
 * Intel HEX and prints the size. It stops at the first tool that fails. RunAsync runs one tool at
 * a time and keeps it in _process so that Dispose can kill it and end the build.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace DormeTix.CSharp.EmbeddedSystem.Microcontroller.Compile {

    public class AVRCompiler : IDisposable {
        public static readonly string NAME_COMPILER = "compiler";
        public static readonly string NAME_AVR_GCC = "avr-gcc";
        public static readonly string EXTENSION_C = ".c";
        public static readonly string EXTENSION_HEX = ".hex";

        /// <summary>
        /// Tool now running, or null between runs; Dispose reads it to kill the tool.
        /// </summary>
        private Process _process = null;
        private bool _isDisposed = false;

        public string AVRDirectoryPath { get; set; }

        /// <summary>
        /// OnOutputDataReceived gets each command line and each non-empty stdout line,
        /// OnErrorDataReceived gets a failing tool's whole stderr text, and OnCompleted gets the
        /// .hex path; Dispose clears all three.
        /// </summary>
        public Action<StepInfo, string> OnOutputDataReceived { get; set; } = null;
        public Action<StepInfo, string> OnErrorDataReceived { get; set; } = null;
        public Action<StepInfo, string> OnCompleted { get; set; } = null;

        #region AVR GCC

        public bool IsExistAVRProcFile () {
            return File.Exists(GetProcPath(NAME_AVR_GCC));
        } // func

        public bool ExtractAVRProcZipFile () {
            var assembly = Assembly.GetExecutingAssembly();
            // Matches by suffix, so any prefix on the resource name is accepted; with no match
            // nothing is extracted and the result is false.
            var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(NAME_AVR_GCC + ".zip"));
            if (name == null) return false;

            try {
                using (var archive = new ZipArchive(assembly.GetManifestResourceStream(name))) {
                    // Overwriting is on, so files left by an earlier extraction are replaced
                    // rather than raising an error; any exception gives false.
                    archive.ExtractToDirectory(AVRDirectoryPath, true);
                } // using
                // The zip must hold bin/avr-gcc at its top, or success is reported as false.
                return IsExistAVRProcFile();
            } catch (Exception) {
                return false;
            } // try catch
        } // func

        private string GetProcPath (string name) {
            return Path.Combine(AVRDirectoryPath, "bin", name);
        } // func

        #endregion

        #region Compile

        public async Task CompileAsync (CompileInfo info) {
            var mcu = info.TargetMCU.Name;
            var libraryDirectoryPath = Path.Combine(info.LibraryPath, info.LibraryName);
            var outputPath = Path.Combine(info.OutputDirectoryPath, info.ProjectName);
            var sources = new List<string> { Path.Combine(info.ProjectDirectoryPath, info.ProjectName + EXTENSION_C) };
            // Every .c file directly in LibraryPath/LibraryName is compiled after the project
            // file; subfolders are not searched.
            sources.AddRange(Directory.GetFiles(libraryDirectoryPath, "*" + EXTENSION_C));

            var objects = new List<string>();
            foreach (var source in sources) {
                var objectPath = Path.Combine(info.OutputDirectoryPath, Path.GetFileNameWithoutExtension(source) + ".o");
                // Each file is compiled with -Os and the library folder on the include path; a
                // failure ends the build before linking, and OnCompleted is not called.
                if (!await RunAsync(CompileStep.Compiling, NAME_AVR_GCC, "-mmcu=" + mcu, "-Os", "-I", libraryDirectoryPath, "-c", source, "-o", objectPath)) return;
                objects.Add(objectPath);
            } // foreach

            if (!await RunAsync(CompileStep.Linking, NAME_AVR_GCC, new[] { "-mmcu=" + mcu, "-Os", "-o", outputPath + ".elf" }.Concat(objects).ToArray())) return;
            // Writes the program as Intel HEX, leaving out the .eeprom section.
            if (!await RunAsync(CompileStep.Generating, "avr-objcopy", "-O", "ihex", "-R", ".eeprom", outputPath + ".elf", outputPath + EXTENSION_HEX)) return;
            // Prints the chip's memory use through OnOutputDataReceived, under the Completed step.
            if (!await RunAsync(CompileStep.Completed, "avr-size", "-C", "--mcu=" + mcu, outputPath + ".elf")) return;
            OnCompleted?.Invoke(new StepInfo { Step = CompileStep.Completed }, outputPath + EXTENSION_HEX);
        } // func

        /// <summary>
        /// True only if the tool exited with code 0 and the compiler was not disposed meanwhile.
        /// </summary>
        private async Task<bool> RunAsync (CompileStep step, string name, params string[] arguments) {
            if (_isDisposed) return false;
            var startInfo = new ProcessStartInfo(GetProcPath(name)) {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes each argument as it is, so paths with spaces need no quoting.
            foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
            var info = new StepInfo { Step = step, Command = name + " " + string.Join(" ", arguments) };
            OnOutputDataReceived?.Invoke(info, info.Command);

            using (var process = Process.Start(startInfo)) {
                _process = process;
                // Both pipes are drained while the tool runs. If they were read only after exit,
                // the tool could block once a pipe buffer fills.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                _process = null;
                // The wait also ends when Dispose kills the tool; this check keeps callbacks from
                // firing after that.
                if (_isDisposed) return false;

                foreach (var line in (await output).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                    OnOutputDataReceived?.Invoke(info, line);
                } // foreach
                if (process.ExitCode != 0) {
                    OnErrorDataReceived?.Invoke(info, await error);
                    return false;
                } // if
            } // using
            return !_isDisposed;
        } // func

        #endregion

        /// <summary>
        /// May run while a build awaits a tool: it kills the tool with its child processes, and the
        /// pending RunAsync then returns false. Errors from Kill, as when the tool has already
        /// ended, are ignored.
        /// </summary>
        public void Dispose () {
            _isDisposed = true;
            OnOutputDataReceived = null;
            OnErrorDataReceived = null;
            OnCompleted = null;
            try {
                _process?.Kill(true);
            } catch (Exception) {
            } // try catch
        } // func
    } // class
    
} // namespace
