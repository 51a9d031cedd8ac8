/*
 * Lets a websocket client find removable drives, connect to one, and write or delete files on it.
 * Discover starts a polling thread that reports each ready removable drive once as "discovered"
 * and records it in _drives by its root name. "connect" stops that thread, takes the recorded
 * drive, and starts a WMI watcher; a USB hub removal event then disconnects the session and sends
 * a connection-lost error. Write and Delete resolve client paths against the connected drive's
 * root and ignore any path that resolves outside it. Both do nothing until a drive is connected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Fleck;
using Newtonsoft.Json.Linq;
using scratch_link;

namespace Garvoro
{
    internal class USBFlashDriveSession : Session
    {
        /// <summary>
        /// Set by Connect and cleared by Disconnect. Write and Delete return without effect while
        /// it is null.
        /// </summary>
        private DriveInfo _connectedDrive = null;
        private Thread _discoverThread = null;
        /// <summary>
        /// Loop flag for PortDiscover, cleared by StopDiscover.
        /// </summary>
        private bool _isScanning;
        /// <summary>
        /// Keyed by drive name, such as "E:\". The discover thread writes it, and Connect reads it
        /// after that thread has stopped.
        /// </summary>
        private readonly Dictionary<string, DriveInfo> _drives = new Dictionary<string, DriveInfo>();
        /// <summary>
        /// Exists only while a drive is connected.
        /// </summary>
        private ManagementEventWatcher _removeWatcher = null;

        internal USBFlashDriveSession(IWebSocketConnection webSocket) : base(webSocket, recvBufferSize: 4096, sendBufferSize: 1048576)
        {

        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Stopping discovery joins the polling thread, and Disconnect disposes the removal
            // watcher.
            StopDiscover();
            Disconnect();
        }

        protected override async Task DidReceiveCall(string method, JObject parameters, Func<JToken, JsonRpcException, Task> completion)
        {
            switch (method)
            {
                case "discover":
                    {
                        Discover(parameters);
                        await completion(null, null);
                    }
                    break;

                case "stopDiscover":
                    {
                        StopDiscover();
                        await completion(null, null);
                    }
                    break;

                case "connect":
                    {
                        // Discovery stops before the lookup so _drives is not changing while
                        // Connect reads it.
                        StopDiscover();
                        Connect(parameters);
                        await completion(null, null);
                    }
                    break;

                case "disconnect":
                    {
                        Disconnect();
                        await completion(null, null);
                    }
                    break;

                case "write":
                    {
                        Write(parameters);
                        await completion(null, null);
                    }
                    break;

                case "delete":
                    {
                        Delete(parameters);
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

        /// <summary>
        /// Stops any running scan and clears the recorded drives, so drives already reported are
        /// reported again by the new scan. StopDiscover leaves _discoverThread null, so a new
        /// thread is always started here.
        /// </summary>
        private void Discover(JObject parameters)
        {
            StopDiscover();

            _drives.Clear();
            if (_discoverThread == null)
            {
                _isScanning = true;
                _discoverThread = new Thread(PortDiscover);
                _discoverThread.Start();
            }
        }


        /// <summary>
        /// Polls until _isScanning is false, pausing 300 ms when no drive is found and 100 ms after
        /// each full pass. A drive is reported only the first time its name appears in this scan,
        /// and removed drives stay in _drives. Timeout and IO exceptions from reading drive
        /// properties are ignored, and the loop continues.
        /// </summary>
        public void PortDiscover()
        {
            while (_isScanning)
            {
                try
                {
                    // The sequence is lazy, so Count() and the foreach below each query the drives
                    // again.
                    IEnumerable<DriveInfo> usbFlashDrives = GetUSBFlashDrives();
                    if (usbFlashDrives == null || usbFlashDrives.Count().Equals(0))
                    {
                        Thread.Sleep(300);
                        continue;
                    }

                    foreach (DriveInfo driveInfo in usbFlashDrives)
                    {
                        if (!_drives.Keys.Contains(driveInfo.Name))
                        {
                            _drives.Add(driveInfo.Name, driveInfo);

                            // For example, a stick named DATA at E:\ sends name "DATA" and
                            // peripheralId "E:\" along with its drive type and file-system format.
                            JObject parameters = new JObject()
                            {
                                { "name", new JValue(driveInfo.VolumeLabel) },
                                { "peripheralId", new JValue(driveInfo.Name) },
                                { "driveType", new JValue(driveInfo.DriveType) },
                                { "driveFormat", new JValue(driveInfo.DriveFormat) }
                            };
                            SendRemoteRequest("discovered", parameters);
                        }
                    }
                    Thread.Sleep(100);
                }
                catch (TimeoutException)
                {
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Yields only removable drives whose IsReady is true, so a slot without media is skipped.
        /// </summary>
        private static IEnumerable<DriveInfo> GetUSBFlashDrives()
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType.Equals(DriveType.Removable) && drive.IsReady)
                {
                    yield return drive;
                }
            }
        }

        /// <summary>
        /// After the flag is cleared, Join waits for the current pass and its sleep to finish.
        /// </summary>
        public void StopDiscover()
        {
            if (_discoverThread == null)
            {
                return;
            }

            _isScanning = false;
            try
            {
                _discoverThread.Join();
            }
            catch (Exception)
            {
            }
            _discoverThread = null;
        }

        /// <summary>
        /// Ignored when parameters are null or a drive is already connected. Throws InvalidRequest
        /// if peripheralId is not among the discovered drives. Any failure leaves _connectedDrive
        /// null before the exception is rethrown.
        /// </summary>
        private void Connect(JObject parameters)
        {
            if (parameters == null || _connectedDrive != null)
            {
                return;
            }

            try
            {
                string usbFlashDriveId = parameters["peripheralId"].ToObject<string>();
                foreach (string key in _drives.Keys)
                {
                    if (key.Equals(usbFlashDriveId))
                    {
                        _connectedDrive = _drives[key];
                        break;
                    }
                }
                if (_connectedDrive == null)
                {
                    throw JsonRpcException.InvalidRequest("cannot connect");
                }

                // WMI checks every 2 seconds for deleted Win32_USBHub instances. Removing any USB
                // hub raises the event, not only the connected drive's.
                WqlEventQuery q = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
                _removeWatcher = new ManagementEventWatcher(q);
                _removeWatcher.EventArrived += DriveRemovedEvent;
                _removeWatcher.Start();

                // Echoes the request parameters back in the notification.
                SendRemoteRequest("connected", parameters);
            }
            catch (Exception)
            {
                _connectedDrive = null;
                throw;
            }
        }

        /// <summary>
        /// The path is the drive name followed by the client's path, normalized by
        /// Path.GetFullPath; for example, "E:\" + "logs\..\data\a.bin" gives "E:\data\a.bin". A
        /// path outside the root or undecodable data returns silently, and any exception surfaces
        /// as an ApplicationError.
        /// </summary>
        private void Write(JObject parameters)
        {
            if (_connectedDrive == null)
            {
                return;
            }

            try
            {
                string path = Path.GetFullPath(_connectedDrive.Name + parameters["path"].ToObject<string>());
                if (!IsInsideConnectedDrive(path))
                {
                    return;
                }
                byte[] data = EncodingHelpers.DecodeBuffer(parameters);
                if (data == null)
                {
                    return;
                }

                // Missing parent directories are created so a nested path can be written in one
                // call. File.WriteAllBytes replaces an existing file.
                var directoryName = new FileInfo(path).Directory.FullName;
                if (!Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }
                File.WriteAllBytes(path, data);
            }
            catch (Exception)
            {
                throw JsonRpcException.ApplicationError("issue occurred while writing to the file");
            }
        }

        private void Delete(JObject parameters)
        {
            if (_connectedDrive == null)
            {
                return;
            }

            try
            {
                string path = Path.GetFullPath(_connectedDrive.Name + parameters["path"].ToObject<string>());
                if (!IsInsideConnectedDrive(path))
                {
                    return;
                }
                // File.GetAttributes throws for a missing path, and the catch turns that into an
                // ApplicationError.
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.Directory).Equals(FileAttributes.Directory))
                {
                    if (IsInsideConnectedDrive(path) && Directory.Exists(path))
                    {
                        // The recursive flag removes the directory together with all its contents.
                        Directory.Delete(path, true);
                    }
                }
                else
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
            }
            catch (Exception)
            {
                throw JsonRpcException.ApplicationError("issue occurred while deleting the file or folder");
            }
        }

        /// <summary>
        /// The root gets a trailing separator so the prefix test matches whole path segments. With
        /// root "E:\", "E:\data\x.bin" is inside and "F:\x" is not. A candidate equal to the root
        /// without its trailing separator also counts as inside, and case is ignored.
        /// </summary>
        private bool IsInsideConnectedDrive(string fullPath)
        {
            string root = Path.GetFullPath(_connectedDrive.RootDirectory.FullName);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string candidate = Path.GetFullPath(fullPath);
            if (!candidate.EndsWith(Path.DirectorySeparatorChar.ToString()) && string.Equals(candidate + Path.DirectorySeparatorChar, root, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clears the connection and stops and disposes the watcher. Once the fields are null,
        /// further calls change nothing.
        /// </summary>
        private void Disconnect()
        {
            _connectedDrive = null;
            if (_removeWatcher != null)
            {
                _removeWatcher.Stop();
                _removeWatcher.Dispose();
                _removeWatcher = null;
            }
        }

        /// <summary>
        /// Runs on the watcher's event thread. It disconnects before sending
        /// PERIPHERAL_CONNECTION_LOST.
        /// </summary>
        private void DriveRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            Disconnect();

            JObject parameters = new JObject();
            parameters.Add(new JProperty("message", ErrorCode.PERIPHERAL_CONNECTION_LOST.ToString()));
            SendRemoteRequest("error", parameters);
        }
    }
}
