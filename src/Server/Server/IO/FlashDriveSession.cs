/*
 * Exposes removable drives to a JSON-RPC websocket client. "discover" starts a background poll
 * that lists ready removable drives every 500 ms for up to 30 seconds and announces each newly
 * seen root with a "discovered" notification, recording it in a shared map. "connect" accepts only
 * a root recorded by that scan, stops scanning and starts a watcher that polls every 500 ms and
 * drops the connection when the drive disappears. "write" and "delete" then act only on paths that
 * resolve under the connected root. Dispose cancels both background loops, and their continuations
 * do the cleanup.
 */
using Fleck;
using DormeTix.DotNet.System;
using IxvaNia.Extensions;
using IxvaNia.IO.Bundle;
using IxvaNia.JsonRpc;
using System.Collections.Concurrent;
using System.Text.Json;
using DriveType = System.IO.DriveType;

namespace IxvaNia.IO
{
    internal class FlashDriveSession : Session
    {
        /// <summary>
        /// True only while a scanner task exists and has not finished; StartScan uses this to
        /// decide whether to request a restart instead of starting a second scanner.
        /// </summary>
        public bool IsScanning => _scanner != null && !_scanner.IsCompleted;

        /// <summary>
        /// Maps a drive root such as "D:\" to its display name. It is filled by Scanner on a pool
        /// thread while handlers read it, and it is cleared at the start of each scan and on each
        /// reset.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _drives = [];
        /// <summary>
        /// Non-null means connected: Connect, Write and Delete check it, and the watcher and its
        /// continuation reset it to null when the drive is lost or the watcher ends.
        /// </summary>
        private string? _connectedDrive;
        private string? _connectedDriveRoot;
        /// <summary>
        /// Set by StartScan when a scan is already running. Scanner consumes it on its next pass to
        /// restart the 30-second window and forget already announced drives, so they are announced
        /// again.
        /// </summary>
        private bool _scannerResetFlag = false;

        private CancellationTokenSource? _scannerCancellationTokenSource;
        private Task? _scanner;

        /// <summary>
        /// Identifies the current watcher. The watcher continuation compares against it so that an
        /// older watcher finishing cannot clear the state of a newer connection.
        /// </summary>
        private CancellationTokenSource? _driveWatcherTokenSource;

        internal FlashDriveSession(IWebSocketConnection webSocket) : base(webSocket)
        {
            Handlers["discover"] = (_, _) =>
            {
                StartScan();
                return Task.FromResult((object?)null);
            };

            Handlers["stopDiscover"] = (_, _) =>
            {
                StopScan();
                return Task.FromResult((object?)null);
            };

            Handlers["connect"] = Connect;
            Handlers["write"] = Write;
            Handlers["delete"] = Delete;
        }

        /// <summary>
        /// Both calls only request cancellation; the task continuations dispose the token sources
        /// and reset the fields.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StopScan();
                Disconnect();
            }
            base.Dispose(disposing);
        }

        private void StartScan()
        {
            // With no scanner, a new token is created and Scanner runs on the thread pool. With a
            // running scanner, only a reset is flagged, so at most one scanner runs per session.
            if (_scanner == null)
            {
                _scannerResetFlag = false;
                _scannerCancellationTokenSource = new CancellationTokenSource();
                _scanner = Task.Run(() => Scanner(_scannerCancellationTokenSource.Token));
                // Runs however Scanner ends (timeout, cancellation or a swallowed error), which
                // lets a later StartScan create a fresh scanner.
                _scanner.ContinueWith(t =>
                {
                    _scannerCancellationTokenSource.Dispose();
                    _scannerCancellationTokenSource = null;
                    _scanner = null;
                    Log.Show("USB Drive 검색이 자연스럽게 종료되어 상태를 정리했습니다.");
                });
            }
            else
            {
                if (IsScanning)
                {
                    _scannerResetFlag = true;
                }
            }
        }

        private void StopScan()
        {
            // Cancellation ends the pending Task.Delay in Scanner at once. _scanner stays set
            // until the continuation in StartScan runs.
            _scannerCancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Windows의 모든 드라이브 중 현재 준비 상태(Mounted)인 USB 장치만 필터링합니다.
        /// </summary>
        private List<DiscoveredDrive> GetMountedUsbDrives()
        {
            var foundDrives = new List<DiscoveredDrive>();

            foreach (var drive in DriveInfo.GetDrives())
            {
                // IsReady excludes removable drives with no media; reading VolumeLabel on such a
                // drive throws. A blank label falls back to the root without its trailing
                // separator, so "D:\" becomes "D:".
                if (drive.DriveType == DriveType.Removable && drive.IsReady)
                {
                    foundDrives.Add(new DiscoveredDrive
                    {
                        Name = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? drive.Name.TrimEnd(Path.DirectorySeparatorChar) : drive.VolumeLabel,
                        PeripheralId = drive.Name, // 예: "D:\"
                        DriveType = drive.DriveType
                    });
                }
            }

            return foundDrives;
        }

        /// <summary>
        /// Sends "scanStarted" and then polls until cancelled or until 30,000 ms have passed since
        /// the start or the last reset. Each root is announced only when it is first added, so a
        /// drive present the whole time produces one "discovered" per window. Errors are swallowed,
        /// and "scanStopped" is always sent at the end.
        /// </summary>
        private async Task Scanner(CancellationToken token)
        {
            await SendNotification("scanStarted", null);
            var start = DateTime.Now;
            const int timeout = 30000;
            // Clearing here means that after a new scan, Connect accepts only drives seen in that
            // scan.
            _drives.Clear();

            try
            {
                // For example, a scan started at 0 s and reset at 20 s keeps polling until about
                // 50 s.
                while (!token.IsCancellationRequested && (DateTime.Now - start).TotalMilliseconds <= timeout)
                {
                    if (_scannerResetFlag)
                    {
                        start = DateTime.Now;
                        _drives.Clear();
                        _scannerResetFlag = false;
                    }

                    var discoveredDrives = GetMountedUsbDrives();

                    foreach (var drive in discoveredDrives)
                    {
                        // TryAdd returns false for roots already recorded, which suppresses repeat
                        // notifications.
                        if (_drives.TryAdd(drive.PeripheralId, drive.Name))
                        {
                            await SendNotification("discovered", drive);
                        }
                    }

                    // Passing the token makes stopDiscover interrupt the wait instead of waiting
                    // up to 500 ms.
                    await Task.Delay(500, token);
                }
            }
            catch (TaskCanceledException)
            {
                // 외부에서 명시적으로 중단 요청(stopDiscover)이 왔을 때 발생
            }
            catch (Exception)
            {
                // 일반 시스템 리소스 접근 예외 등 방어
            }
            finally
            {
                // 루프/스코프가 끝나는 순간(타임아웃 또는 강제 취소) 무조건 실행됨
                await SendNotification("scanStopped", null);
            }
        }

        /// <summary>
        /// Rejects the request if a drive is already connected, stops any scan, and requires a
        /// peripheralId that Scanner recorded with a non-empty name. Both connection fields are set
        /// before the watcher starts. If starting the watcher or sending the notification throws,
        /// both fields are reset and the failure is rethrown as an application error.
        /// </summary>
        private async Task<object?> Connect(string methodName, JsonElement? args)
        {
            if (_connectedDrive != null)
            {
                throw JsonRpc2Error.InvalidRequest("cannot connect when already connected").ToException();
            }

            StopScan();

            // peripheralId is the root string that was sent in the "discovered" notification, for
            // example "D:\".
            var peripheralId = args?.TryGetProperty("peripheralId")?.GetString();
            if (peripheralId == null)
            {
                throw JsonRpc2Error.InvalidParams("connect request must include peripheralId").ToException();
            }

            if (!_drives.TryGetValue(peripheralId, out var name) || string.IsNullOrEmpty(name))
            {
                throw JsonRpc2Error.InvalidParams("unscanned devices cannot be connected").ToException();
            }

            try
            {
                _connectedDrive = name;
                _connectedDriveRoot = peripheralId;
                TryConnectUsbDrive(peripheralId);
                await SendNotification("connected", new
                {
                    PeripheralId = peripheralId,
                    _connectedDrive
                });
            }
            catch (Exception ex)
            {
                _connectedDrive = null;
                _connectedDriveRoot = null;
                throw JsonRpc2Error.ApplicationError($"장치 {peripheralId} 연결 불가: {ex.Message}").ToException();
            }

            return null;
        }

        /// <summary>
        /// Makes a new token the current one and runs DriveWatcher on the thread pool. When the
        /// watcher ends, its own token is disposed; only if that token is still current are the
        /// field and _connectedDrive reset, which allows a later connect. _connectedDriveRoot is
        /// left as it is.
        /// </summary>
        private void TryConnectUsbDrive(string path)
        {
            var tokenSource = _driveWatcherTokenSource = new CancellationTokenSource();

            Task.Run(() => DriveWatcher(path, tokenSource.Token)
            .ContinueWith((t) =>
            {
                tokenSource.Dispose();
                if (_driveWatcherTokenSource == tokenSource)
                {
                    _driveWatcherTokenSource = null;
                    _connectedDrive = null;
                }
            }));
        }

        private void StopDriveWatcher()
        {
            _driveWatcherTokenSource?.Cancel();
        }

        /// <summary>
        /// Resolves a request path against the connected root and rejects any result outside it.
        /// With root "D:\", "dir/a.bin" becomes "D:\dir\a.bin" and is accepted, while the fully
        /// qualified "C:\x" stays "C:\x" and is rejected.
        /// </summary>
        private string ResolveDrivePath(string path)
        {
            var root = _connectedDriveRoot;
            if (root == null)
            {
                throw JsonRpc2Error.InvalidRequest("no drive is connected").ToException();
            }

            var fullRoot = Path.GetFullPath(root);
            // The trailing separator makes the prefix test match whole path segments, so a root
            // "E:\dir" cannot accept "E:\dir2".
            if (!fullRoot.EndsWith(Path.DirectorySeparatorChar))
            {
                fullRoot += Path.DirectorySeparatorChar;
            }

            var fullPath = Path.GetFullPath(path, fullRoot);
            if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw JsonRpc2Error.InvalidParams("path must be on the connected drive").ToException();
            }

            return fullPath;
        }

        /// <summary>
        /// Only cancels the watcher; _connectedDrive is reset by the watcher continuation in
        /// TryConnectUsbDrive.
        /// </summary>
        private void Disconnect()
        {
            StopDriveWatcher();
        }

        /// <summary>
        /// Requires a connection and a path. The path is resolved under the root, missing parent
        /// directories are created, the payload is decoded from the same args, and the bytes
        /// replace any existing file. Any failure while creating directories, decoding or writing
        /// becomes a single application error without details.
        /// </summary>
        private async Task<object?> Write(string methodName, JsonElement? args)
        {
            if (_connectedDrive == null)
            {
                throw JsonRpc2Error.InvalidRequest("cannot write when not connected").ToException();
            }

            var path = args?.TryGetProperty("path")?.GetString();
            if (path == null)
            {
                throw JsonRpc2Error.InvalidParams("write request must include a path").ToException();
            }

            path = ResolveDrivePath(path);
            // For "D:\dir\a.bin" this is "D:\dir".
            var directoryPath = new FileInfo(path).Directory.FullName;

            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                var bytes = EncodingHelpers.DecodeBuffer(args.Value);
                await File.WriteAllBytesAsync(path, bytes);
            }
            catch (Exception)
            {
                throw JsonRpc2Error.ApplicationError("issue occurred while writing to the file").ToException();
            }

            return null;
        }

        /// <summary>
        /// Requires a connection, a path and a type of "directory" or "file"; "recursive" defaults
        /// to false. A target that does not exist is not an error and the call still returns true.
        /// A non-recursive delete of a non-empty directory throws, and that becomes an application
        /// error.
        /// </summary>
        private async Task<object?> Delete(string methodName, JsonElement? args)
        {
            if (_connectedDrive == null)
            {
                throw JsonRpc2Error.InvalidRequest("cannot delete when not connected").ToException();
            }

            var path = args?.TryGetProperty("path")?.GetString();
            if (path == null)
            {
                throw JsonRpc2Error.InvalidParams("delete request must include a path").ToException();
            }

            path = ResolveDrivePath(path);

            var type = args?.TryGetProperty("type")?.GetString();
            if (type == null)
            {
                throw JsonRpc2Error.InvalidParams("delete request must include a type").ToException();
            }

            var isRecursive = args?.TryGetProperty("recursive")?.GetBoolean() ?? false;

            try
            {
                if (type == "directory")
                {
                    if (Directory.Exists(path)) 
                        await Task.Run(() => Directory.Delete(path, isRecursive));
                }
                else if (type == "file")
                {
                    if (File.Exists(path))
                        await Task.Run(() => File.Delete(path));
                }
                else
                {
                    throw JsonRpc2Error.InvalidParams("delete request must include a type").ToException();
                }

                return true;
            }
            catch (Exception ex) when (ex is not JsonRpc2Exception)
            {
                throw JsonRpc2Error.ApplicationError("issue occurred while deleting the file or folder").ToException();
            }
        }

        /// <summary>
        /// Each 500 ms, checks for a ready removable drive whose root equals the connected root,
        /// ignoring case. If the drive is gone, it resets _connectedDrive, sends an "error"
        /// notification with PeripheralConnectionLost and stops. Cancellation ends the loop
        /// silently, and any other exception also reports the lost connection.
        /// </summary>
        private async Task DriveWatcher(string path, CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    bool driveStillExists = DriveInfo.GetDrives().Any(d => d.DriveType == DriveType.Removable && d.IsReady && d.Name.Equals(path, StringComparison.OrdinalIgnoreCase));

                    if (!driveStillExists)
                    {
                        _connectedDrive = null;
                        var parameters = new Dictionary<string, string>
                        {
                            { "message", ErrorCode.PeripheralConnectionLost.ToString() },
                        };
                        await SendNotification("error", parameters);
                        break;
                    }

                    await Task.Delay(500, token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                await SendNotification("error", new Dictionary<string, string> { { "message", ErrorCode.PeripheralConnectionLost.ToString() } });
            }
        }
    }
}
