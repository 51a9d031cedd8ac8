/*
 * Writes an Intel HEX image to a serial-connected microcontroller and reports the outcome through
 * the websocket session. "upload" takes the hex file the compile session leaves in its shared
 * directory, and "update" takes a firmware hex embedded in the assembly for a device and version.
 * Both end in StartUploader, which runs the programming sequence on a dedicated thread. The RPC
 * reply only confirms that the thread started; progress, "completed", "canceled" or "error" arrive
 * later as notifications. _uploader, _uploaderThread and _isCanceled are shared between the RPC
 * handlers and that thread, and "cancel" uses them to close the port and wait for the worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fleck;
using IntelHexFormatReader;
using IntelHexFormatReader.Model;
using DormeTix.CSharp.EmbeddedSystem.Microcontroller.Compile;
using DormeTix.CSharp.EmbeddedSystem.Microcontroller.IO;
using DormeTix.CSharp.EmbeddedSystem.Microcontroller.IO.STK500.V1;
using DormeTix.CSharp.EmbeddedSystem.Microcontroller.Unit;
using DormeTix.CSharp.System;
using DormeTix.CSharp.System.IO;
using Newtonsoft.Json.Linq;
using scratch_link;

namespace Garvoro
{
    internal class McuUploadSession : Session
    {
        /// <summary>
        /// Non-null only while the worker is programming. The worker also uses it as a guard
        /// against a second concurrent run.
        /// </summary>
        private STK501 _uploader = null;
        /// <summary>
        /// The current worker thread. StopUploader joins it and clears it.
        /// </summary>
        private Thread _uploaderThread = null;
        /// <summary>
        /// Set by StopUploader before closing the port, so the worker reports "canceled" rather
        /// than an error.
        /// </summary>
        private bool _isCanceled = false;

        internal McuUploadSession(IWebSocketConnection webSocket) : base(webSocket, recvBufferSize: 4096, sendBufferSize: 1048576)
        {

        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        protected override async Task DidReceiveCall(string method, JObject parameters, Func<JToken, JsonRpcException, Task> completion)
        {
            switch (method)
            {
                case "upload":
                    {
                        // A false result becomes an UPLOAD_FAILED JSON-RPC error. A true result
                        // only means the worker was started.
                        if (!await Upload(parameters))
                        {
                            throw JsonRpcException.ApplicationError("UPLOAD_FAILED");
                        }
                        await completion(null, null);
                    }
                    break;

                case "update":
                    {
                        // Update reports its own failures as an "error" notification, so this call
                        // always completes normally.
                        await Update(parameters);
                        await completion(null, null);
                    }
                    break;

                case "cancel":
                    {
                        // Blocks the call until the worker has finished and sent its final
                        // notification.
                        StopUploader();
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

        private async Task Update(JObject parameters)
        {
            try
            {
                string deviceId = parameters["deviceId"].ToString();
                DeviceType deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), deviceId);
                string version = parameters["version"].ToObject<string>();

                // The resource name is built from device type and version. For example, robokitRS
                // with version "1.0" reads "scratch_link.device.firmware.robokitRS.1.0.hex".
                string fileName = string.Format("scratch_link.device.firmware.{0}.{1}.hex", deviceType.ToString(), version);
                Assembly assembly = Assembly.GetExecutingAssembly();
                // A missing resource yields a null stream, so the next line throws and the catch
                // reports UPDATE_FAILED.
                var stream = assembly.GetManifestResourceStream(fileName);
                byte[] data = new byte[stream.Length];
                await stream.ReadAsync(data, 0, data.Length);
                stream.Close();
                // Splitting on both '\n' and '\r' with RemoveEmptyEntries turns LF or CRLF text
                // into one entry per hex record, with no blank entries.
                string[] hexFileContents = Encoding.Default.GetString(data).Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                string portName = parameters["peripheralId"].ToObject<string>();
                // The baud rate arrives as a string. A non-numeric value throws and is handled by
                // the catch, and zero or a negative value falls back to 115200.
                int baudrate = int.Parse(parameters["baudrate"].ToObject<string>());
                if (baudrate <= 0)
                {
                    baudrate = 115200;
                }

                StartUploader(deviceType, portName, baudrate, hexFileContents);
            }
            catch (Exception)
            {

                JObject errorParameters = new JObject();
                errorParameters.Add(new JProperty("message", "UPDATE_FAILED"));
                SendRemoteRequest("error", errorParameters);
            }
        }

        /// <summary>
        /// Returns false when the compile output is empty, a parameter is invalid, or anything
        /// throws. It does not wait for programming to finish.
        /// </summary>
        private async Task<bool> Upload(JObject parameters)
        {
            try
            {
                string deviceId = parameters["deviceId"].ToString();
                DeviceType deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), deviceId);

                string fileName = string.Format("{0}{1}", GccCompileSession.NAME_MAIN, AVRCompiler.EXTENSION_HEX);
                // This is the directory GccCompileSession compiles into, plus main with the hex
                // extension.
                string path = new string[] { GccCompileSession.CompileDirectoryPath, FileManager.SEPARATOR, fileName }.Combine();
                string text = await FileManager.ReadToEndAsync(path);
                if (string.IsNullOrEmpty(text))
                {
                    return false;
                }
                string[] hexFileContents = text.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                string portName = parameters["peripheralId"].ToObject<string>();
                int baudrate = int.Parse(parameters["baudrate"].ToObject<string>());
                if (baudrate <= 0)
                {
                    baudrate = 115200;
                }

                StartUploader(deviceType, portName, baudrate, hexFileContents);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        private void StartUploader(DeviceType deviceType, string portName, int baudrate, IEnumerable<string> hexFileContents)
        {
            // Stopping first keeps at most one worker. The cancel flag is cleared only after the
            // old worker has been joined, so that worker still reads it as set.
            StopUploader();

            _isCanceled = false;
            // The lambda captures the arguments, and the blocking serial work runs on this thread.
            _uploaderThread = new Thread(() =>
            {
                Uploader(deviceType, portName, baudrate, hexFileContents);
            });
            _uploaderThread.Start();
        }

        /// <summary>
        /// Returns at once when no worker exists. Otherwise it sets the cancel flag and closes the
        /// uploader, which ends blocking calls in the worker, then joins the worker. If the worker
        /// has not yet created its uploader, or has already cleared it, only the join happens.
        /// Exceptions are swallowed, and in that case _uploaderThread keeps its value.
        /// </summary>
        private void StopUploader()
        {
            if (_uploaderThread == null)
            {
                return;
            }
            try
            {
                // Copied to a local because the worker sets the field to null when it finishes.
                STK501 uploader = _uploader;
                if (uploader != null)
                {
                    _isCanceled = true;
                    uploader.Close();
                }
                _uploaderThread.Join();
                _uploaderThread = null;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs EstablishSync, CheckDeviceSignature, InitializeDevice, EnableProgrammingMode,
        /// ProgramDevice, VerifyProgram and LeaveProgrammingMode in that order. Each step runs only
        /// if all earlier steps returned true. The final notification is then chosen with canceled
        /// first, then completed, then error.
        /// </summary>
        private void Uploader(DeviceType deviceType, string portName, int baudrate, IEnumerable<string> hexFileContents)
        {
            if (_uploader != null)
            {
                return;
            }

            // For roe, this flag is passed to ProgramDevice and also turns a failed verification
            // into success.
            bool useNullCheck = (deviceType == DeviceType.roe);
            // Null for types GetTargetMCU does not list. The Flash access below then throws inside
            // the try, and the run ends as an error.
            IMCU targetMCU = GetTargetMCU(deviceType);

            // If another session already holds the port, it is released for the upload and
            // reconnected at the end at the same baud rate.
            IxvaNia.IO.SerialPortSession session = IxvaNia.IO.SerialPortSession.GetConnectedSession(portName);
            bool isConnectedDevice = session != null;
            bool result = false;

            _uploader = new STK501(targetMCU);
            try
            {
                if (isConnectedDevice)
                {
                    session.DisconnectForUpload();
                    Thread.Sleep(100);
                }

                _uploader.Open(portName, baudrate);
                Thread.Sleep(500);

                // The flash size bounds the parse, and the result is null if parsing fails.
                MemoryBlock parseresult = ReadHexFile(hexFileContents, targetMCU.Flash.Size);

                // Reports arrive as fractions and are sent as percentages, for example 0.25 → 25.
                // A new Thread has no synchronization context, so Progress<T> runs this handler on
                // the thread pool.
                Progress<double> progress = new Progress<double>(p =>
                {
                    JObject parameters = new JObject();
                    parameters.Add(new JProperty("percentage", p * 100));
                    SendRemoteRequest("progress", parameters);
                });

                result = _uploader.EstablishSync();
                if (result)
                {
                    result = _uploader.CheckDeviceSignature();
                }
                if (result)
                {
                    result = _uploader.InitializeDevice();
                }
                if (result)
                {
                    result = _uploader.EnableProgrammingMode();
                }
                if (result)
                {
                    result = _uploader.ProgramDevice(parseresult, useNullCheck, progress);
                }
                // The assignment stores the verify result. Only when verification fails and
                // useNullCheck is set is result put back to true.
                if (result && !(result = _uploader.VerifyProgram(parseresult, progress)))
                {
                    if (useNullCheck)
                    {
                        result = true;
                    }
                }
                if (result)
                {
                    result = _uploader.LeaveProgrammingMode();
                }
            }
            catch (Exception)
            {
                // Any exception counts as failure, including one caused by StopUploader closing
                // the port. The _isCanceled check below still reports such a run as canceled.
                result = false;
            }

            // Closed and cleared on every path. Clearing it lets a later worker pass the guard at
            // the top.
            if (_uploader != null)
            {
                _uploader.Close();
            }
            _uploader = null;

            if (_isCanceled)
            {
                SendRemoteRequest("canceled");
            }
            else if (result)
            {
                SendRemoteRequest("completed");
            }
            else
            {
                JObject parameters = new JObject();
                parameters.Add(new JProperty("message", "UPDATE_FAILED"));
                SendRemoteRequest("error", parameters);
            }

            // Reconnection happens only after the final notification has been sent.
            if (isConnectedDevice)
            {
                Thread.Sleep(100);
                session.ReconnectAfterUpload(portName, (DormeTix.DotNet.System.IO.Baudrate)baudrate);
            }
        }

        /// <summary>
        /// Returns null when the records cannot be parsed against memorySize.
        /// </summary>
        private static MemoryBlock ReadHexFile(IEnumerable<string> hexFileContents, int memorySize)
        {
            try
            {
                HexFileReader parser = new HexFileReader(hexFileContents, memorySize);
                return parser.Parse();
            }
            catch (Exception)
            {
            }
            return null;
        }
        /// <summary>
        /// Maps ep, roboid, robokitRS and roe to a new ATmega328P; every other type gets null.
        /// </summary>
        private IMCU GetTargetMCU(DeviceType type)
        {
            if (type == DeviceType.ep
                || type == DeviceType.roboid
                || type == DeviceType.robokitRS
                || type == DeviceType.roe)
            {
                return new ATmega328P();
            }
            return null;
        }
    }
}
