/*
 * Compiles C source sent by a websocket client over JSON-RPC for a microcontroller device, and
 * sends the compiler's progress back to the client as notifications. Compile writes the source and
 * unpacks the device's embedded library zip into one per-user directory, and every session shares
 * it, so a static semaphore serializes that work. Each request creates a new AVRCompiler. Its
 * three callbacks announce steps, read the reported program size into _programSize, and on
 * completion compare that size with the device's flash limit before sending "completed" or
 * "error". _currentType and _programSize carry state from Compile into those callbacks, and both
 * are reset when a run finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Fleck;
using DormeTix.CSharp.EmbeddedSystem.Microcontroller.Compile;
using DormeTix.CSharp.EmbeddedSystem.Microcontroller.IO.STK500.V1;
using DormeTix.CSharp.EmbeddedSystem.Microcontroller.Unit;
using DormeTix.CSharp.System;
using DormeTix.CSharp.System.IO;
using Newtonsoft.Json.Linq;
using scratch_link;

namespace Garvoro
{
    internal class GccCompileSession : Session
    {
        public static readonly string NAME_GALBETRO = "galbetro";
        public static readonly string NAME_GARVORO = "garvoro";
        public static readonly string NAME_COMPILE = "compile";
        public static readonly string NAME_MAIN = "main";

        /// <summary>
        /// Built on first read and then cached for the process. It is static and public, and
        /// McuUploadSession reads it to find the hex output.
        /// </summary>
        private static string _compileDirectoryPath = null;
        /// <summary>
        /// Holds one permit, so only one Compile across all sessions uses the shared directory at a
        /// time. This matters because each run deletes and refills that directory.
        /// </summary>
        private static readonly SemaphoreSlim _compileDirectoryLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Belongs to one session. It stays null until AVRDirectoryPath is first read or a valid
        /// path is assigned.
        /// </summary>
        private string _avrDirectoryPath = null;

        /// <summary>
        /// The device being compiled for. OnCompleted uses it to choose the size limit and then
        /// sets it to none.
        /// </summary>
        private DeviceType _currentType = DeviceType.robokitRS;
        /// <summary>
        /// Replaced on each Compile. It is disposed when a run completes, when the first error line
        /// arrives, or when the session is disposed.
        /// </summary>
        private AVRCompiler _compiler;
        /// <summary>
        /// Program size in bytes, read from the compiler's Completed-step output. Zero means no
        /// size was seen, and OnCompleted reports that as a failed compile.
        /// </summary>
        private int _programSize = 0;

        public static string CompileDirectoryPath
        {
            get
            {
                if (string.IsNullOrEmpty(_compileDirectoryPath))
                {
                    // Combine joins the parts in order: local app data, galbetro, garvoro,
                    // compile.
                    _compileDirectoryPath = new string[]
                    {
                        FileManager.PATH_APPDATA_LOCAL,
                        FileManager.SEPARATOR,
                        NAME_GALBETRO,
                        FileManager.SEPARATOR,
                        NAME_GARVORO,
                        FileManager.SEPARATOR,
                        NAME_COMPILE
                    }.Combine();
                }
                return _compileDirectoryPath;
            }
        }

        public string AVRDirectoryPath
        {
            get
            {
                if (string.IsNullOrEmpty(_avrDirectoryPath))
                {
                    // This default is used only if the setter has not already stored a valid
                    // directory.
                    _avrDirectoryPath = new string[]
                    {
                        FileManager.PATH_APPDATA_LOCAL,
                        FileManager.SEPARATOR,
                        NAME_GALBETRO,
                        FileManager.SEPARATOR,
                        NAME_GARVORO,
                        FileManager.SEPARATOR,
                        AVRCompiler.NAME_COMPILER,
                        FileManager.SEPARATOR,
                        AVRCompiler.NAME_AVR_GCC
                    }.Combine();
                }
                return _avrDirectoryPath;
            }
            set
            {
                // An empty or nonexistent directory is ignored, so the getter keeps returning the
                // previous or default path.
                if (!string.IsNullOrEmpty(value) && FileManager.IsExistDirectory(value))
                {
                    _avrDirectoryPath = value;
                }
            }
        }




        internal GccCompileSession(IWebSocketConnection webSocket) : base(webSocket, recvBufferSize: 4096, sendBufferSize: 1048576)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // The compiler is null if no compile ran or the last run already closed it.
            _compiler?.Dispose();

            base.Dispose(disposing);
        }

        protected override async Task DidReceiveCall(string method, JObject parameters, Func<JToken, JsonRpcException, Task> completion)
        {
            // Only "compile" is handled here; all other methods go to the base Session.
            switch (method)
            {
                case "compile":
                    {
                        // The reply is sent only after CompileAsync returns. A thrown
                        // JsonRpcException skips completion and propagates out of this method.
                        await Compile(parameters);
                        await completion(null, null);
                    }
                    break;

                default:
                    {
                        await base.DidReceiveCall(method, parameters, completion);
                    }
                    break;
            }
        }

        private async Task Compile(JObject parameters)
        {
            string deviceId = parameters["deviceId"].ToObject<string>();
            if (string.IsNullOrEmpty(deviceId))
            {
                throw JsonRpcException.InvalidParams("해당 장치가 없음");
            }

            // Enum.Parse throws for a name that is not a DeviceType member, so unknown ids fail
            // before the lock is taken.
            DeviceType type = (DeviceType)Enum.Parse(typeof(DeviceType), deviceId);
            string sourceCode = parameters["sourceCode"].ToObject<string>();
            if (string.IsNullOrEmpty(sourceCode))
            {
                throw JsonRpcException.InvalidParams("소스 코드 없음");
            }

            // The lock is held across source writing, library extraction and the whole
            // CompileAsync call. A second request waits until the first run's files are no longer
            // in use.
            await _compileDirectoryLock.WaitAsync();
            try
            {
                if (!await CreateCSourceFile(sourceCode))
                {
                    throw JsonRpcException.ApplicationError("소스 파일 생성 실패");
                }

                // This must follow CreateCSourceFile, which empties and recreates the directory.
                // Extracting first would have the library files deleted.
                if (!ExtractLibraryZipFile(type))
                {
                    throw JsonRpcException.ApplicationError("라이브러리 파일 없음. 압축 해제 실패");
                }

                // Disposes any compiler left over from an earlier run before replacing it.
                CompilerClose();

                _compiler = new AVRCompiler()
                {
                    OnCompleted = OnCompleted,
                    OnOutputDataReceived = OnOutputDataReceived,
                    OnErrorDataReceived = OnErrorDataReceived
                };
                _compiler.AVRDirectoryPath = AVRDirectoryPath;
                // The toolchain files are extracted only when they are absent. The error is thrown
                // only when they are absent and extraction also fails.
                if (!_compiler.IsExistAVRProcFile() && !_compiler.ExtractAVRProcZipFile())
                {
                    throw JsonRpcException.InvalidParams("AVR GCC 파일 없음. 복사 실패");
                }
                // Reset before the run so a size from an earlier compile cannot reach OnCompleted.
                _programSize = 0;
                _currentType = type;
                await _compiler.CompileAsync(GetCompileInfo(type));
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Runs on success and on every thrown exception, so the next waiting Compile can
                // proceed.
                _compileDirectoryLock.Release();
            }
        }

        /// <summary>
        /// Replaces the shared directory's contents with a single main source file. Returns true
        /// only when the directory exists and the write reports success.
        /// </summary>
        private async Task<bool> CreateCSourceFile(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return false;
            }

            // The directory is recreated only if the delete succeeded. If deletion failed, an
            // existing directory is reused as is, and a missing one makes the method return false.
            if (await FileManager.TryDeleteDirectory(CompileDirectoryPath, 3, 30))
            {
                Directory.CreateDirectory(CompileDirectoryPath);

            }
            bool isSuccess = Directory.Exists(CompileDirectoryPath);
            if (isSuccess)
            {
                // The target path is the compile directory, then main plus the C extension.
                // FileMode.CreateNew refuses to overwrite an existing file, and
                // UTF8Encoding(false) writes no byte-order mark.
                isSuccess = await FileManager.WriteAsync(new string[]
                    {
                        CompileDirectoryPath,
                        FileManager.SEPARATOR,
                        NAME_MAIN,
                        AVRCompiler.EXTENSION_C
                    }.Combine(), code, FileMode.CreateNew, new System.Text.UTF8Encoding(false));
            }
            return isSuccess;
        }
        /// <summary>
        /// Looks up an embedded resource named after the device type and unpacks it into the
        /// compile directory; for example, robokitRS gives
        /// "scratch_link.device.library.robokitRS.zip". Returns false when the resource is missing
        /// or any extraction step throws.
        /// </summary>
        private bool ExtractLibraryZipFile(DeviceType type)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            List<string> names = new List<string>(assembly.GetManifestResourceNames());
            string fileName = string.Format("scratch_link.device.library.{0}.zip", type.ToString());
            if (!names.Contains(fileName))
            {
                return false;
            }

            try
            {
                Stream stream = assembly.GetManifestResourceStream(fileName);
                if (stream == null)
                {
                    return false;
                }

                using (var archive = new ZipArchive(stream))
                {
                    // ExtractToDirectory throws if an entry's file already exists. The catch below
                    // turns that into false.
                    archive.ExtractToDirectory(CompileDirectoryPath);
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// The project, output and library paths all point at the compile directory, and the
        /// project name is main. Only robokitRS sets the library name and the ATmega328P target;
        /// any other type returns info with those two left unset.
        /// </summary>
        private CompileInfo GetCompileInfo(DeviceType type)
        {
            CompileInfo info = new CompileInfo()
            {
                // 빌드할 경로 & 파일명
                ProjectDirectoryPath = CompileDirectoryPath,
                ProjectName = NAME_MAIN,
                OutputDirectoryPath = CompileDirectoryPath,
                LibraryPath = CompileDirectoryPath,
            };

            if (type.Equals(DeviceType.robokitRS))
            {
                info.LibraryName = "RoboKit_RS";
                info.TargetMCU = new ATmega328P();
            }

            return info;
        }

        /// <summary>
        /// Number of flash bytes a program may use: 32256 for robokitRS and 0 for every other type.
        /// </summary>
        private int UploadMaxSize(DeviceType type)
        {
            if (type.Equals(DeviceType.robokitRS))
            {
                return 32256;
            }

            return 0;
        }

        /// <summary>
        /// Gives 2560 - 512 = 2048 for robokitRS and 0 for other types.
        /// </summary>
        private int UploadMaxDataSize(DeviceType type)
        {
            if (type.Equals(DeviceType.robokitRS))
            {
                return 2560 - 512;
            }

            return 0;
        }
        private void CompilerClose()
        {
            if (_compiler != null)
            {
                _compiler.Dispose();
                _compiler = null;
            }
        }

        /// <summary>
        /// The names are sent as the "message" text of error notifications.
        /// </summary>
        public enum ERROR
        {
            COMPILE_FAILED,
            PROGRAM_SIZE_OVERFLOW,
        }

        /// <summary>
        /// Acts only on the Completed step and chooses the outcome from _programSize. Zero or less
        /// sends COMPILE_FAILED, a size up to the limit sends "completed", and a larger size sends
        /// PROGRAM_SIZE_OVERFLOW with the percentage of the limit used. Since the limit is 0 for
        /// types other than robokitRS, any positive size for them lands in the overflow branch.
        /// </summary>
        private void OnCompleted(StepInfo info, string msg)
        {
            if (info == null || info.Step != CompileStep.Completed)
            {
                return;
            }

            int maxSize = UploadMaxSize(_currentType);
            int maxData = UploadMaxDataSize(_currentType);
            if (_programSize <= 0)
            {
                JObject parameters = new JObject();
                parameters.Add(new JProperty("step", info.Step.ToString()));
                parameters.Add(new JProperty("message", ERROR.COMPILE_FAILED.ToString()));
                SendRemoteRequest("error", parameters);
            }
            else if (_programSize <= maxSize)
            {
                SendRemoteRequest("completed");
            }
            else
            {
                // Truncates to two decimals. For example, 40000 bytes against 32256 gives 1.24008
                // × 10000 = 12400.8, which truncates to 12400, and dividing by 100 gives 124.
                float percentage = (float)((Math.Truncate((float)_programSize / maxSize * 10000)) / 100);
                JObject parameters = new JObject();
                parameters.Add(new JProperty("step", info.Step.ToString()));
                parameters.Add(new JProperty("message", ERROR.PROGRAM_SIZE_OVERFLOW.ToString()));
                parameters.Add(new JProperty("percentage", percentage));
                SendRemoteRequest("error", parameters);
            }
            // The compiler is disposed and the state reset after each of the three outcomes, so
            // the next Compile starts from nothing.
            CompilerClose();

            _programSize = 0;
            _currentType = DeviceType.none;
        }

        /// <summary>
        /// Handles standard-output lines. For the intermediate steps, "compileStep" is sent only
        /// for a line containing that step's command, not for every output line. For the Completed
        /// step, the program size is read.
        /// </summary>
        private void OnOutputDataReceived(StepInfo info, string msg)
        {
            if (info == null)
            {
                return;
            }

            switch (info.Step)
            {
                case CompileStep.Compiling:
                case CompileStep.Linking:
                case CompileStep.Generating:
                case CompileStep.CalcSize:
                case CompileStep.JustCalcSize:
                case CompileStep.PrintProcInfo:
                    {
                        if (string.IsNullOrEmpty(info.Command) || !msg.Contains(info.Command))
                        {
                            break;
                        }
                        JObject parameters = new JObject();
                        parameters.Add(new JProperty("step", info.Step.ToString()));
                        SendRemoteRequest("compileStep", parameters);
                    }
                    break;

                case CompileStep.Completed:
                    {
                        // Takes the first "<digits> bytes" match in a line containing "Program".
                        // For example, "Program: 1234 bytes (3.8% Full)" matches "1234 bytes", and
                        // the size becomes 1234.
                        string pattern = @"(\d+) bytes";
                        if (msg.Contains("Program") && Regex.IsMatch(msg, pattern))
                        {
                            string size = Regex.Match(msg, pattern).Value;
                            size = size.Replace(" bytes", "");
                            _programSize = int.Parse(size);
                            if (!int.TryParse(size, out _programSize))
                            {
                                JObject parameters = new JObject();
                                parameters.Add(new JProperty("step", info.Step.ToString()));
                                parameters.Add(new JProperty("message", ERROR.COMPILE_FAILED.ToString()));
                                SendRemoteRequest("error", parameters);
                            }
                        }
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Every standard-error line is forwarded as an error with its text, and the compiler is
        /// disposed at the first such line.
        /// </summary>
        private void OnErrorDataReceived(StepInfo info, string msg)
        {
            if (info == null)
            {
                return;
            }

            JObject parameters = new JObject();
            parameters.Add(new JProperty("step", info.Step.ToString()));
            parameters.Add(new JProperty("message", msg));
            SendRemoteRequest("error", parameters);
            CompilerClose();
        }
    }
}
